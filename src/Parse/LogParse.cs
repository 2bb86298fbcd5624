/*
 * Converts the game's pipe-delimited log lines into ACT's colon-delimited display form and feeds
 * the parsed fields to helper parsers and history objects held on a ParseSettings instance.
 * Initialize must run first: it moves helpers over from any previous settings object, creates the
 * missing ones and reloads language lists only when the language changes. After that, each call to
 * BeforeLogLineRead may flush the histories, then passes the split line to ParseData. ParseData
 * builds a LogEntry, writes a timestamp and hex type prefix, and dispatches on the message type.
 * Uninitialize drops the shared references so later reads return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFXIV_ACT_Plugin.Memory;
using FFXIV_ACT_Plugin.Resources;
using Advanced_Combat_Tracker;

namespace FFXIV_ACT_Plugin.Parse
{
    public class LogParse
    {
        /// <summary>
        /// Current settings whose helper objects keep state across lines. It is null before the
        /// first Initialize and after Uninitialize, and Initialize reads its old value to decide
        /// what to carry over and whether to reload languages.
        /// </summary>
        ParseSettings _settings;
        FFXIV_ACT_Plugin _plugin;

        /// <summary>
        /// Gates BeforeLogLineRead. It is set only after every helper has been initialized.
        /// </summary>
        bool _Initialized;
        
        public ParseSettings Settings
        {
            get { return _settings; }
        }

        public void Initialize(FFXIV_ACT_Plugin plugin, ParseSettings settings)
        {
            _plugin = plugin;
            // When a new settings object replaces an old one, the old helper instances are copied
            // into it, so buff, skill and combatant history survive the change. Any helpers the
            // new object already held are overwritten.
            if (_settings != null)
            {
                settings.BuffHistory = _settings.BuffHistory;
                settings.SkillHistory = _settings.SkillHistory;
                settings.CombatantHistory = _settings.CombatantHistory;
                settings.LogParseBuff = _settings.LogParseBuff;
                settings.LogParseFlyingText = _settings.LogParseFlyingText;
                settings.LogParseChatBufferLine = _settings.LogParseChatBufferLine;
                settings.LogParseData = _settings.LogParseData;
                settings.LogParseIncomingAbility = _settings.LogParseIncomingAbility;
                settings.DoTSimulator = _settings.DoTSimulator;
            }

            // Lists reload on the first call or when the language differs from the previous
            // settings. A plain settings change in the same language keeps the loaded lists.
            if (_settings == null || _settings.LanguageID != settings.LanguageID)
            {
                LogRegex.ChangeLanguage(settings.LanguageID);
                ZoneList.Instance.Initialize(_plugin, settings.LanguageID);
                SkillList.Instance.Initialize(_plugin, settings.LanguageID);
                BuffList.Instance.Initialize(_plugin, settings.LanguageID);
                // Abilities takes its names from the lists, so it loads after them.
                Abilities.Instance.Initialize(_plugin, settings.LanguageID, DateTime.Today);
            }

            // Only helpers still null get fresh instances, which on the first call is all of them.
            if (settings.BuffHistory == null)
            {
                settings.BuffHistory = new BuffHistory();
            }
            if (settings.SkillHistory == null)
            {
                settings.SkillHistory = new SkillHistory();
            }
            if (settings.CombatantHistory == null)
            {
                settings.CombatantHistory = new CombatantHistory();
            }
            if (settings.LogParseBuff == null)
            {
                settings.LogParseBuff = new LogParseBuff();
            }
            if (settings.LogParseFlyingText == null)
            {
                settings.LogParseFlyingText = new LogParseFlyingText();
            }
            if (settings.LogParseChatBufferLine == null)
            {
                settings.LogParseChatBufferLine = new LogParseChatBufferLine();
            }
            if (settings.LogParseData == null)
            {
                settings.LogParseData = new LogParseData();
            }
            if (settings.LogParseIncomingAbility == null)
            {
                settings.LogParseIncomingAbility = new LogParseIncomingAbility();
            }
            if (settings.DoTSimulator == null)
            {
                settings.DoTSimulator = new DoTSimulator();
            }

            // Every helper is re-initialized, carried-over ones included, so each sees the new
            // settings object rather than the old one.
            settings.BuffHistory.Initialize(plugin, settings);
            settings.SkillHistory.Initialize(plugin, settings);
            settings.CombatantHistory.Initialize(plugin, settings);
            settings.LogParseBuff.Initialize(plugin, settings);
            settings.LogParseFlyingText.Initialize(plugin, settings);
            settings.LogParseChatBufferLine.Initialize(plugin, settings);
            settings.LogParseData.Initialize(plugin, settings);
            settings.LogParseIncomingAbility.Initialize(plugin, settings);
            settings.DoTSimulator.Initialize(plugin, settings);

            // Assigned last, because the checks above compare against the previous settings.
            _settings = settings;
            _Initialized = true;
        }

        /// <summary>
        /// Helpers stay inside the settings object and nothing is called on them. Only the
        /// references are dropped, so BeforeLogLineRead returns early.
        /// </summary>
        public void Uninitialize()
        {
            _Initialized = false;
            _plugin = null;
            _settings = null;
        }

        /// <summary>
        /// Reuses the stored plugin, so a settings swap goes through the carry-over path in
        /// Initialize.
        /// </summary>
        public void OnParseSettingsChanged(object sender, ParseSettings settings)
        {
            Initialize(_plugin, settings);
        }

        /// <summary>
        /// logInfo.logLine is rewritten in place: ParseData receives it by ref and replaces it with
        /// the display text.
        /// </summary>
        public void BeforeLogLineRead( bool isImport, LogLineEventArgs logInfo )
        {
            if (!_Initialized)
            {
                return;
            }
            try
            {
                DateTime lastTime = ParseLogDateTime(logInfo.logLine);

                // Flushing is paced by log timestamps, not the wall clock, so imports age entries
                // in log time. Example: last flush 12:00:00.500, line at 12:00:01.400 gives 900
                // ms, so no flush; a line at 12:00:01.500 flushes. A MinValue timestamp gives a
                // negative or zero gap and never flushes.
                if (lastTime.Subtract(_settings.SkillHistory.LastFlushEvent).TotalMilliseconds >= 1000)
                {
                    // The flush time is recorded before trimming, so the next flush waits another
                    // 1000 ms of log time.
                    _settings.SkillHistory.LastFlushEvent = lastTime;
                    _settings.SkillHistory.RemoveSkillEntriesByDuration(lastTime, 3);
                    _settings.SkillHistory.RemoveHealEntriesByDuration(lastTime, 5);
                    _settings.BuffHistory.RemoveExpiredBuffEntries(lastTime, 2);
                    _settings.BuffHistory.PurgeBuffEntries(lastTime);
                }

                // Split fields drive parsing, while the original string is kept for rewriting.
                string[] data = logInfo.logLine.Split('|');
                ParseData(data, isImport, ref logInfo.logLine);
                // Pipes remain only if ParseData returned before writing the display text, for
                // example on a line with fewer than two fields. They are converted so ACT still
                // gets colon-separated text.
                if (logInfo.logLine.IndexOf('|') > 0)
                {
                    logInfo.logLine = logInfo.logLine.Replace('|', ':');
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // suppress this exception as it is expected during process shutdown or filelog rereads
            }
            catch (Exception ex)
            {
                // Bad hex, missing fields and unparsable timestamps all land here. Because the
                // line is passed by ref, the text logged may already be the partly built display
                // line rather than the raw input.
                _plugin.LogProblematicCombatLog("ERROR: " + logInfo.logLine + ", " + ex.Message + ", StackTrace=" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns a real time only for a two-character type code followed by '|' and a parsable
        /// timestamp ending at the next '|'. Null, lines under 5 characters (which also keeps
        /// indexes 2 and 3 in range), three-character codes, other layouts and unparsable text all
        /// yield DateTime.MinValue.
        /// </summary>
        public DateTime ParseLogDateTime(string message)
        {
            DateTime lastTime = DateTime.MinValue;
            if (message == null || message.Length < 5)
            {
                return lastTime;
            }

            //Current: 27|2016-02-26T21:18:40.7880000-05:00|00|...
            if (message[2] == '|' && message.IndexOf('|', 3) > 0)
            {
                if (!DateTime.TryParse(message.Substring(3, message.IndexOf('|', 3) - 3), out lastTime))
                {
                    return DateTime.MinValue;
                }
            }
            else if (message[3] == '|' && message.IndexOf('|', 4) > 0)
            {
                return DateTime.MinValue;
            }
            return lastTime;
        }

        /// <summary>
        /// Rewrites LogLineOut to "[HH:mm:ss.fff] TT:" plus type-specific text, and hands the
        /// fields to the matching helper. Exceptions propagate to BeforeLogLineRead.
        /// </summary>
        private void ParseData(string[] data, bool isImport, ref string LogLineOut)
        {
            if (data == null || data.Length < 2)
            {
                _plugin.LogProblematicCombatLog("ERROR: " + (data == null ? "" : string.Join("|", data)));
                return;
            }
            // The type field is read as decimal but written back below as two hex digits, e.g.
            // "27" becomes 27 and is shown as "1B".
            MessageType type = (MessageType)Convert.ToInt32(data[0]);
            // A final field exactly 32 characters long is removed before anything else sees the
            // fields.
            if ((data[data.Length - 1] ?? "").Length == 32)
            {
                data = data.Take(data.Length - 1).ToArray();
            }
            LogEntry logLine = new LogEntry();
            logLine.Logline = string.Join(":", data);
            // Unlike ParseLogDateTime, this throws on a bad timestamp, which sends the line to the
            // caller's catch.
            logLine.Timestamp = DateTime.Parse(data[1]);
            logLine.TimeInterval = ACTWrapper.GlobalTimeSorter;
            logLine.IsImport = isImport;
            if (isImport)
            {
                logLine.ZoneID = _settings.CombatantHistory.ImportZoneID;
            }
            else
            {
                logLine.ZoneID = _settings.CombatantHistory.CurrentZoneID;
            }
            // The prefix, e.g. "[21:18:40.788] ", is 15 characters. ACTWrapper.TimeStampLen is
            // written only when the length differs.
            LogLineOut = "[" + logLine.Timestamp.ToString("HH:mm:ss.fff") + "] ";
            if (ACTWrapper.TimeStampLen != LogLineOut.Length)
            {
                ACTWrapper.TimeStampLen = LogLineOut.Length;
            }
            LogLineOut += ((int)type).ToString("X2") + ":";

            switch (type)
            {
                // The chat helper sets logLine.Key, shown as lowercase hex padded to four digits,
                // e.g. Key 57 gives "0039".
                case MessageType.LogLine:
                    _settings.LogParseChatBufferLine.Process(type, logLine, data);
                    LogLineOut += Convert.ToString(logLine.Key, 16).PadLeft(4, '0') + ":" + logLine.Logline;
                    break;
                case MessageType.ChangeZone:
                    if (data.Length < 3)
                    {
                        _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                        return;
                    }
                    // The zone ID arrives in hex. The plugin switches zone and returns the name
                    // for display.
                    int ZoneID = Convert.ToInt32(data[2], 16);
                    string ZoneName = _plugin.ChangeZone(ZoneID, logLine.IsImport);
                    LogLineOut += "Changed Zone to " + ZoneName.ToProperCase() + ".";
                    break;

                case MessageType.ChangePrimaryPlayer:
                    if (data.Length < 4)
                    {
                        _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                        return;
                    }
                    // The name is stored lowercased and shown proper-cased. The player ID field is
                    // hex.
                    _settings.CombatantHistory.SetCurrentPlayer(isImport, Convert.ToUInt32(data[2], 16), data[3].ToLower());
                    LogLineOut += "Changed primary player to " + data[3].ToProperCase() + ".";
                    break;

                case MessageType.AddCombatant:
                    if (data.Length < 8)
                    {
                        _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                        return;
                    }
                    uint actor = Convert.ToUInt32(data[2], 16);
                    // Fields 4 to 7 are hex. The ninth field is optional and defaults to 0 when
                    // the line has only eight fields.
                    _settings.CombatantHistory.AddCombatant(actor, data[3], Convert.ToByte(data[4], 16), Convert.ToByte(data[5], 16), Convert.ToInt32(data[6], 16), Convert.ToInt32(data[7], 16), (data.Length > 8 ? Convert.ToUInt32(data[8], 16) : 0));
                    LogLineOut += "Added new combatant " + data[3].ToProperCase() + ".  Job: " + Convert.ToByte(data[4], 16) + " Level: " + Convert.ToByte(data[5], 16) + " Max HP: " + Convert.ToInt32(data[6], 16) + " Max MP: " + Convert.ToInt32(data[7], 16) + ".";
                    break;

                // No field count is checked here. Fields 2, 3 and 6 are indexed directly, so a
                // line with fewer than seven fields raises an exception that BeforeLogLineRead
                // logs.
                case MessageType.RemoveCombatant:
                    actor = Convert.ToUInt32(data[2], 16);
                    _settings.CombatantHistory.RemoveCombatant(actor);
                    LogLineOut += "Removing combatant " + data[3].ToProperCase() + ".  Max HP: " + Convert.ToInt32(data[6], 16) + ".";
                    break;

                case MessageType.AddBuff:
                case MessageType.RemoveBuff:
                    if (data.Length < 7)
                    {
                        _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                        return;
                    }
                    // The helper may replace logLine, hence ref. The display text reads target,
                    // skillname and actor from whatever it leaves.
                    _settings.LogParseBuff.Process(type, ref logLine, data);
                    LogLineOut += logLine.target.ToProperCase() + (type == MessageType.AddBuff ? " gains the effect of " : " loses the effect of ") + logLine.skillname.ToProperCase() + " from " + logLine.actor.ToProperCase() + ".";
                    break;

                case MessageType.FlyingText:
                    // Handled only when DisableNetworkScan is set. Otherwise the display keeps
                    // just the timestamp and type prefix.
                    if (!_settings.DisableNetworkScan)
                    {
                        // ignore
                        break;
                    }
                    if (data.Length < 9)
                    {
                        _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                        return;
                    }
                    _settings.LogParseFlyingText.Process(type, logLine, data);
                    // The target ID is hex field 5 and the amount is decimal field 7. An unknown
                    // target is shown by its raw hex field.
                    Combatant target = _settings.CombatantHistory.GetCombatant(Convert.ToUInt32(data[5], 16));
                    if (logLine.swingtype == SwingTypeEnum.HoT)
                    {
                        // value is heal
                        LogLineOut += "HoT Tick on " + (target == null ? data[5] : target.name.ToProperCase()) + " for " + Convert.ToInt32(data[7]).ToString() + " damage.";
                    }
                    else if (logLine.swingtype == SwingTypeEnum.DoT)
                    {
                        LogLineOut += "DoT tick on " + (target == null ? data[5] : target.name.ToProperCase()) + " for " + Convert.ToInt32(data[7]).ToString() + " damage.";
                    }
                    else
                    {
                        LogLineOut += "Unknown tick on " + (target == null ? data[5] : target.name.ToProperCase()) + " for " + Convert.ToInt32(data[7]).ToString() + " damage.";
                    }
                    break;

                // Both early exits leave LogLineOut as only the prefix written above.
                case MessageType.OutgoingAbility:
                    if (data == null || data.Length < 5)
                    {
                        break;
                    }
                    if (!_settings.DisableNetworkScan)
                    {
                        // ignore
                        return;
                    }
                    Combatant source = _settings.CombatantHistory.GetCombatant(Convert.ToUInt32(data[3], 16));
                    target = _settings.CombatantHistory.GetCombatant(Convert.ToUInt32(data[4], 16));
                    // The skill ID is hex field 2. With no known name the display uses the raw
                    // field, e.g. "skill_1D".
                    string skillName = SkillList.Instance.GetSkillNameByID(Convert.ToInt32(data[2], 16)) ?? "";
                    LogLineOut += (source == null || String.IsNullOrEmpty(source.name) ? data[3] : source.name.ToProperCase())
                                    + " starts using " + (string.IsNullOrEmpty(skillName) ? "skill_" + data[2] : skillName.ToProperCase()) + " on "
                                    + (target == null || String.IsNullOrEmpty(target.name) ? data[4] : target.name.ToProperCase()) + ".";
                    break;

                case MessageType.IncomingAbility:
                    // The helper runs only with network scanning disabled and at least 29 fields.
                    // The display always shows fields 2 onward joined by colons.
                    if (_settings.DisableNetworkScan)
                    {
                        if (data.Length < 29)
                        {
                            _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                            return;
                        }
                        _settings.LogParseIncomingAbility.Process(type, logLine, data);
                    }
                    LogLineOut += string.Join(":", data, 2, data.Length - 2);
                    break;
                        
                // Field 2 is a decimal size and later fields are hex IDs. Empty fields, zero and
                // 0xE0000000 are skipped, so "2|1000ABCD|" yields size 2 with one ID. No text is
                // appended to the display.
                case MessageType.PartyList:
                    // set new party list
                    List<uint> partyIDs = new List<uint>();
                    int partySize = Convert.ToInt32(data[2]);
                    for (int i = 3; i < data.Length; i++)
                    {
                        if (!String.IsNullOrEmpty(data[i]))
                        {
                            uint id = Convert.ToUInt32(data[i], 16);
                            if (id > 0 && id != 0xE0000000)
                            {
                                partyIDs.Add(id);
                            }
                        }
                    }
                    _settings.CombatantHistory.SetCurrentPartyList(partySize, partyIDs);
                    break;

                // Weapon damage is decimal field 17. Short lines and values of zero or less are
                // ignored without logging.
                case MessageType.PlayerStats:
                    if (data == null || data.Length < 18)
                    {
                        break;
                    }

                    int weaponDamage = Convert.ToInt32(data[17]);
                    if (weaponDamage <= 0)
                    {
                        break;
                    }
                    // set weapon damage
                    _settings.CombatantHistory.SetPlayerWeaponDamage(isImport, weaponDamage);
                    break;
                // Memory errors are logged in full, and the display line points the user to the
                // bad-logs tab.
                case MessageType.Error:
                    _plugin.LogProblematicCombatLog("MEMORY ERROR: " + string.Join("|", data));
                    LogLineOut += "Error while reading data.  Please refer to bad logs and errors tab.";
                    break;

                case MessageType.Timer:
                    LogLineOut += "Timer debugging information: [" + data[2] + "], [" + (data.Length > 3 ? data[3] : "") + "]";
                    break;

                case MessageType.CombatantHP:
                    LogLineOut += data[2];
                    break;

                // Packet opcoded logline
                case MessageType.NetworkStartsCasting:
                case MessageType.NetworkAbility:
                case MessageType.NetworkAOEAbility:
                case MessageType.NetworkCancelAbility:
                case MessageType.NetworkDoT:
                case MessageType.NetworkDeath:
                case MessageType.NetworkBuff:
                case MessageType.NetworkTargetIcon:
                case MessageType.NetworkRaidMarker:
                case MessageType.NetworkTargetMarker:
                case MessageType.NetworkBuffRemove:
                    // These types are the reverse of the ones above: skipped when
                    // DisableNetworkScan is set. When processed, Logline drops the type and
                    // timestamp fields before the helper sees it, and the display shows that same
                    // text.
                    if (_settings.DisableNetworkScan)
                    {
                        break;
                    }
                    logLine.Logline = string.Join(":", data, 2, data.Length - 2);
                    _settings.LogParseData.Process(type, logLine, data);
                    LogLineOut += logLine.Logline;
                    break;

                // These types get only the timestamp and type prefix.
                case MessageType.Debug:
                case MessageType.PacketDump:
                case MessageType.Version:
                default:
                    break;
            }
        }
    }
}
