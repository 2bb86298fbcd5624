/*
 * Turns game events into single pipe-separated text lines and appends them to a daily log file
 * through a background writer. Every event method builds its fields and passes them to WriteLine,
 * which adds a two-digit message type and a round-trip timestamp, then adds an MD5 hex of the line
 * plus a running index. WriteLine puts the result on a queue under _LogQueueLock. ParameterizedRun
 * takes lines off that queue, writes them to the file and flushes about every 100 ms. The index
 * restarts at zero when the version line or a zone change is logged, so each hash depends on the
 * line's position since the last restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO;
using System.Linq;
using Advanced_Combat_Tracker;
using System.Diagnostics;
using System.Threading;
using System.Security.Cryptography;

namespace FFXIV_ACT_Plugin.Memory
{
    public class LogOutput : SubsystemBase
    {
        /// <summary>
        /// Shared by every thread that calls WriteLine and by the writer loop, so it is only
        /// touched under _LogQueueLock. The 1000 is a starting capacity, not a limit.
        /// </summary>
        private Queue<string> _LogQueue = new Queue<string>(1000);
        private object _LogQueueLock = new Object();
        /// <summary>
        /// Time of the most recent event. LogError and LogDebug have no server time of their own
        /// and stamp their lines with this value.
        /// </summary>
        private DateTime _LastDateTime = DateTime.Now;

        private ThreadHelper _thread;
        private MemoryScanSettings _config;
        /// <summary>
        /// Sequence number mixed into each line's hash. It is increased inside the queue lock, so
        /// index order matches queue order and file order.
        /// </summary>
        private int _LogIndex = 0;
        /// <summary>
        /// When set, the hash field of every line is the literal "0".
        /// </summary>
        private bool _DisableHash = false;

        /// <summary>
        /// Holds 256 entries, each packing the two lowercase hex characters of one byte value.
        /// </summary>
        static readonly uint[] _lookup32 = CreateLookup32();
        
        internal override void Initialize(FFXIV_ACT_Plugin plugin, object parameters)
        {
            // Initializing again first tears down the running writer thread.
            if (Initialized) Uninitialize();
            base.Initialize(plugin, parameters);

            _config = parameters as MemoryScanSettings;
            if (_config == null) throw new ApplicationException("Parameters invalid for LogOutput.Initialize.");

            try
            {
                // Hashes a sample string to check that MD5 works here. If it throws, hashing is
                // turned off for the life of this instance.
                MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("1234567890"));
            }
            catch (Exception)
            {
                _plugin.LogProblematicCombatLog("Windows feature is missing, disabling support for FFLogs Uploads.");
                _DisableHash = true;
            }

            //Set up path to logfile (Memory_YYYYMMDD.log or Network_YYYYMMDD.log)
            _config.LogFileName = Path.Combine(_config.LogFileFolder, (_config.DisableNetworkScan ? "Memory_" : "Network_") + DateTime.Today.ToString("yyyyMMdd") + ".log");
            // The file name is the folder plus a "Memory_" or "Network_" prefix, chosen by
            // DisableNetworkScan, then today's date as yyyyMMdd and ".log". The folder and an
            // empty file are created so the file exists before it is handed to ACT.
            if (!Directory.Exists(_config.LogFileFolder)) Directory.CreateDirectory(_config.LogFileFolder);
            if (!File.Exists(_config.LogFileName)) File.AppendAllText(_config.LogFileName, "");
            ACTWrapper.LogFilePath = _config.LogFileName;
            ACTWrapper.OpenLog(true, false);

            // The writer thread is started only once the file exists, and it gets the same
            // settings object.
            _thread = new ThreadHelper();
            _thread.Initialize(this, parameters);

            // Queues the version line as the first entry, with index 1.
            LogVersion();

        }

        internal override void Uninitialize()
        {
            // The thread is stopped only if it was started.
            if (Initialized) _thread.Uninitialize();
            base.Uninitialize();

        }

        internal override void ParameterizedRun(object parameters)
        {
            _config = parameters as MemoryScanSettings;
            if (_config == null) throw new ApplicationException("Thread parameters are invalid.");

            string data;

            // Append mode adds to the end of the existing file, and FileShare.ReadWrite lets other
            // readers open it while this writer holds it.
            using (StreamWriter writer = new StreamWriter(new FileStream(_config.LogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
            {
                while (!Abort)
                {
                    // Empties the queue completely. The lock is held for one dequeue at a time,
                    // and the write happens outside the lock, so producers are blocked only
                    // briefly.
                    while (true)
                    {
                        lock (_LogQueueLock)
                        {
                            if (_LogQueue.Count == 0) break;
                            data = _LogQueue.Dequeue();
                        }
                        if (data == null) continue;
                        writer.WriteLine(data);
                    }
                    // Flushes once after each full drain and then sleeps. Lines therefore reach
                    // disk in batches roughly 100 ms apart.
                    writer.Flush();
                    Thread.Sleep(100);
                }
            } 
        }

        internal void LogVersion()
        {
            string data = "FFXIV PLUGIN VERSION: " + typeof(FFXIV_ACT_Plugin).Assembly.GetName().Version + ", DELAY MODE: " + Enum.GetName(typeof(DelayMode), _config.DelayMode);
            if (_config.ClientMode != FFXIVClientMode.Global) data += ", CLIENT MODE: " + Enum.GetName(typeof(FFXIVClientMode), _config.ClientMode);
            lock (_LogQueueLock)
            {
                // The index reset and the write share one lock, so no other line can take index 1
                // in between. The lock is re-entrant, so the nested lock in WriteLine does not
                // block.
                Interlocked.Exchange(ref _LogIndex, 0);

                WriteLine(MessageType.Version, DateTime.Now, data);
            }
        }

        internal void LogChatMessage(byte[] message)
        {
            if (message == null) return;
            // Expected layout: 4 bytes of timestamp seconds counted from Memory.Date1970, 4 bytes
            // of event code, then UTF-8 text shaped like ":source:text".
            if (message.Length < 8)
            {
                _plugin.LogProblematicCombatLog("Missing logline timestamp.");
                return;
            }

            DateTime timestamp;
            Int32 timestampRaw = BitConverter.ToInt32(message, 0);
            // A zero timestamp, or one at or above Memory.MaxDate, drops the message.
            if (timestampRaw < Memory.MaxDate && timestampRaw != 0) 
                timestamp = Memory.Date1970.AddSeconds(timestampRaw).ToLocalTime();
            else
            {
                _plugin.LogProblematicCombatLog("Unable to parse logline date/time.");
                return;
            }

            Int32 code = BitConverter.ToInt32(message, 4);
            if (code == 0)
            {
                _plugin.LogProblematicCombatLog("Unable to parse logline event code.");
                return;
            }

            string logline = Encoding.UTF8.GetString(message, 8, message.Length-8);
            // The text must start with ':' and contain a second ':' after it. For ":src:hi", the
            // source becomes "src" and the text becomes "hi".
            if (logline.Length < 2 || logline[0] != ':' || logline.LastIndexOf(':') < 1) 
            {
                _plugin.LogProblematicCombatLog(logline + ": Unable to find log line delimiters.");
                return;
            }

            // When DisableCombatLog is set, only codes 0x38 and 0x39 get through.
            if (_config != null && _config.DisableCombatLog && code != 0x38 && code != 0x39) return;

            // CR and LF become spaces so each record stays on one line. In the message text, '|'
            // becomes ':' so it cannot be read as a field separator.
            string source = logline.Substring(1, logline.IndexOf(':', 1) - 1).Replace('\r', ' ').Replace('\n', ' ');
            logline = logline.Substring(logline.IndexOf(':', 1) + 1).Replace('\r', ' ').Replace('\n', ' ').Replace('|', ':');

            _LastDateTime = timestamp;
            // The code is written as lowercase hex padded to four characters, so 0x38 becomes
            // "0038".
            WriteLine(MessageType.LogLine, timestamp, Convert.ToString(code, 16).PadLeft(4, '0') + '|' + source + '|' + logline);
        }

        internal void LogMemoryBuffEvent(MessageType messageType, DateTime ServerDate, int BuffID, string Actor, UInt32 ActorID, string Target, UInt32 TargetID, float Timer, int Unknown1, int TargetMaxHP)
        {

            // Ids and BuffID are written in hex. Timer uses two decimals in invariant culture, so
            // 12.5 becomes "12.50". TargetMaxHP is written in decimal.
            string data =
                Convert.ToString(BuffID, 16) + '|' +
                Convert.ToString(ActorID, 16) + '|' + 
                Actor + '|' + 
                Convert.ToString(TargetID, 16) + '|' + 
                Target + '|' + 
                Timer.ToString("F", CultureInfo.InvariantCulture) + '|' +
                Convert.ToString(Unknown1, 16) + '|' +
                Convert.ToString(TargetMaxHP);

            _LastDateTime = ServerDate;
            WriteLine(messageType, ServerDate, data);
        }

        internal void LogIncomingEvent(DateTime ServerDate, int type1, int type2, int SkillID, string Target, UInt32 TargetID, int Amount, int ComboAmount, int unknown1, int unknown2, int unknown3, int unknown4, int CurrentHP, int MaxHP)
        {
            // Type, skill, id and unknown fields are written in hex. Amount, ComboAmount and the
            // HP fields are written in decimal.
            string data = 
                Convert.ToString(type1, 16) + '|' +
                Convert.ToString(type2, 16) + '|' +
                Convert.ToString(SkillID, 16) + '|' +
                Convert.ToString(TargetID, 16) + '|' +
                Target + '|' +
                Amount.ToString() + '|' +
                ComboAmount.ToString() + '|' +
                Convert.ToString(unknown1, 16) + '|' +
                Convert.ToString(unknown2, 16) + '|' +
                Convert.ToString(unknown3, 16) + '|' +
                Convert.ToString(unknown4, 16) + '|' +
                CurrentHP.ToString() + '|' + 
                MaxHP.ToString();

            _LastDateTime = ServerDate;
            WriteLine(MessageType.FlyingText, ServerDate, data);

        }

        internal void LogOutgoingEvent(DateTime ServerDate, int SkillID, UInt32 ActorID, UInt32 TargetID, IList<uint> otherTargets)
        {
            string data = 
                Convert.ToString(SkillID, 16) + '|' +
                Convert.ToString(ActorID, 16) + '|' +
                Convert.ToString(TargetID, 16);
            // The extra target ids are appended in decimal, not hex.
            if (otherTargets != null) data += '|' + string.Join("|", otherTargets);

            _LastDateTime = ServerDate;
            WriteLine(MessageType.OutgoingAbility, ServerDate, data);

        }

        internal void LogCombatantEvent(MessageType messageType, DateTime ServerDate, UInt32 CombatantID, UInt32 OwnerID, string CombatantName, int JobID, int Level, int MaxHP, int MaxMP)
        {
            // Every number here is written in hex, including Level and the HP and MP fields.
            // OwnerID is the last field.
            string data = Convert.ToString(CombatantID, 16) + '|' + CombatantName + '|' + Convert.ToString(JobID, 16) + '|' + Convert.ToString(Level, 16) + '|' + Convert.ToString(MaxHP, 16) + '|' + Convert.ToString(MaxMP, 16) + '|' + Convert.ToString(OwnerID, 16);

            _LastDateTime = ServerDate;
            WriteLine(messageType, ServerDate, data);

        }

        internal void LogIncomingAbilityEvent(DateTime ServerDate, string actor, string target, byte[] data, int CurrentTargetHP, int MaxTargetHP)
        {
            string logline = actor + "|" + target + "|";
            // Reads the bytes in 4-byte groups with BitConverter, so a 10-byte array gives two
            // fields and its last 2 bytes are ignored.
            for (int i = 0; i < data.Length / 4; i++)
                logline += Convert.ToString(BitConverter.ToUInt32(data, i * 4), 16) + '|';
            logline += CurrentTargetHP.ToString() + '|' + MaxTargetHP.ToString();

            _LastDateTime = ServerDate;
            WriteLine(MessageType.IncomingAbility, ServerDate, logline);
        }

        internal void LogChangeZone(DateTime ServerDate, int ZoneId, string ZoneName)
        {
            string logline = Convert.ToString(ZoneId, 16) + '|' + ZoneName;

            lock (_LogQueueLock)
            {
                // Restarts the index just as LogVersion does, so the zone line gets index 1.
                Interlocked.Exchange(ref _LogIndex, 0);
                WriteLine(MessageType.ChangeZone, ServerDate, logline);
            }
        }

        internal void LogChangePrimaryPlayerEvent(DateTime ServerDate, UInt32 PlayerID, string PlayerName)
        {
            string data = Convert.ToString(PlayerID, 16) + '|' + PlayerName;

            _LastDateTime = ServerDate;
            WriteLine(MessageType.ChangePrimaryPlayer, ServerDate, data);
        }

        internal void LogPartyList(DateTime ServerDate, int partyCount, List<uint> partyList)
        {
            // The count is followed by the ids in hex. With an empty list, the data ends in a bare
            // "|".
            string data = partyCount.ToString() + "|";
            if (partyList.Count > 0)
                data += string.Join("|", partyList.Select(x => Convert.ToString(x, 16)).ToArray());

            _LastDateTime = ServerDate;
            WriteLine(MessageType.PartyList, ServerDate, data);
        }

        internal void LogPlayerStats(DateTime ServerDate, Player player)
        {
            // All sixteen stats are written in decimal, in this fixed order.
            string data = string.Join("|",
                new int[] { 
                    player.JobID, 
                    player.Str, 
                    player.Dex, 
                    player.Vit, 
                    player.Intel, 
                    player.Mnd, 
                    player.Pie, 
                    player.Attack,
                    player.Accuracy,
                    player.Crit,
                    player.AttackMagicPotency,
                    player.HealMagicPotency,
                    player.Det,
                    player.SkillSpeed,
                    player.SpellSpeed,
                    player.WeaponDmg
                }
            );
            _LastDateTime = ServerDate;
            WriteLine(MessageType.PlayerStats, ServerDate, data);
        }

        internal void LogError(string errorText, Exception ex = null)
        {
            string combinedText = errorText;
            // The exception message directly follows errorText with no separator. Newlines in the
            // stack trace are flattened to spaces.
            if (ex != null)
                combinedText += ex.Message + '|' + ex.StackTrace.Replace(Environment.NewLine, " ");
            WriteLine(MessageType.Error, _LastDateTime, combinedText);
        }

        internal void LogDebug(string debugText)
        {
            WriteLine(MessageType.Debug, _LastDateTime, debugText);
        }

        internal void LogTimer(DateTime ServerDate, double ms, int combatantCount)
        {
            string data = ms.ToString() + '|' + combatantCount.ToString();

            _LastDateTime = ServerDate;
            WriteLine(MessageType.Timer, ServerDate, data);
        }

        public void WriteLine(MessageType messageType, DateTime ServerDate, string line)
        {
            // The type is padded to two digits, so type 1 becomes "01". Next comes the "O"
            // round-trip timestamp. NUL characters in the text are replaced with spaces.
            string data = ((int)messageType).ToString().PadLeft(2, '0') + '|' + 
                ServerDate.ToString("O") + '|' +
                line.Replace('\0', ' ');

            lock (_LogQueueLock)
            {
                int index = Interlocked.Increment(ref _LogIndex);
                // The hash covers the line plus "|" and the index, but the index itself is not
                // written. The third line after a reset, for example, hashes its text followed by
                // "|3".
                data = data + '|' + UpdateHash(data + '|' + index.ToString());

                _LastDateTime = ServerDate;
                _LogQueue.Enqueue(data);
            }
        }

        string UpdateHash(string text)
        {
            if (_DisableHash) return "0";
            // Returns the MD5 of the UTF-8 bytes as 32 lowercase hex characters.
            return ByteArrayToHexViaLookup32(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static uint[] CreateLookup32()
        {
            var result = new uint[256];
            for (int i = 0; i < 256; i++)
            {
                string s = i.ToString("X2").ToLower();
                // The first character goes in the low 16 bits and the second in the high 16 bits.
                // For example, 171 becomes "ab", with 'a' low and 'b' high.
                result[i] = (((uint)s[0])) + (((uint)s[1]) << 16);
            }
            return result;
        }

        private static string ByteArrayToHexViaLookup32(byte[] bytes)
        {
            var lookup32 = _lookup32;
            var result = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                var val = lookup32[bytes[i]];
                // Unpacks the table entry: the low half gives the first character and the shifted
                // high half gives the second.
                result[2 * i] = (char)val;
                result[2 * i + 1] = (char)(val >> 16);
            }
            return new string(result);
        }
        
    }

}
