// STAND-IN for the host program Advanced Combat Tracker: not the host itself, only the members
// the plug-in calls, each doing a plain version of the host's work (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Advanced_Combat_Tracker
{
    public static class ActGlobals
    {
        public static FormActMain oFormActMain;
    }

    public interface IActPluginV1
    {
        void InitPlugin(TabPage pluginScreenSpace, Label pluginStatusText);
        void DeInitPlugin();
    }

    public delegate void LogLineEventDelegate(bool isImport, LogLineEventArgs logInfo);

    public class LogLineEventArgs : EventArgs
    {
        public string logLine;

        public LogLineEventArgs(string logLine)
        {
            this.logLine = logLine;
        }
    }

    /// <summary>
    /// The host's main form: reads the plug-in's log file, hands each line to its subscribers,
    /// shows the rewritten line and keeps the swings of the current encounter.
    /// </summary>
    public class FormActMain : Form
    {
        public delegate string AttackTypeGraphGenerator(object attackType);
        public delegate DateTime DateTimeLogParser(string logLine);

        private readonly object _lock = new object();
        private Thread _reader;
        private volatile bool _stopReading;

        public FormActMain()
        {
            Text = "Advanced Combat Tracker";
            AppDataFolder = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Advanced Combat Tracker"));
        }

        public event LogLineEventDelegate BeforeLogLineRead;

        /// <summary>Parses the time of a log line; the plug-in sets it for its own lines.</summary>
        public DateTimeLogParser GetDateTimeFromLog { get; set; }

        public AttackTypeGraphGenerator GenerateAttackTypeGraph { get; set; }
        public string LogFilePath { get; set; }
        public string CurrentZone { get; private set; } = "";
        public int GlobalTimeSorter { get; set; }
        public int TimeStampLen { get; set; }
        public bool InCombat { get; private set; }
        public DirectoryInfo AppDataFolder { get; set; }

        private readonly List<string> _shownLines = new List<string>();

        /// <summary>A copy of the lines as the subscribers left them, in the order they were shown.</summary>
        public List<string> ShownLines
        {
            get { lock (_lock) return new List<string>(_shownLines); }
        }

        /// <summary>The swings of the current encounter.</summary>
        public List<MasterSwing> EncounterSwings { get; } = new List<MasterSwing>();

        public List<string> Commands { get; } = new List<string>();

        public void ChangeZone(string ZoneName)
        {
            CurrentZone = ZoneName;
            InCombat = false;
        }

        public void ActCommands(string commandText)
        {
            lock (_lock) Commands.Add(commandText);
        }

        /// <summary>From now on, reads the lines appended to LogFilePath on a background thread.</summary>
        public void OpenLog(bool GetCurrentZone, bool GetCharNameFromFile)
        {
            CloseLog();
            string path = LogFilePath;
            long start = new FileInfo(path).Length;
            _stopReading = false;
            _reader = new Thread(() => ReadLog(path, start)) { IsBackground = true, Name = "ACT log reader" };
            _reader.Start();
        }

        public void CloseLog()
        {
            _stopReading = true;
            if (_reader != null && _reader.IsAlive) _reader.Join(2000);
            _reader = null;
        }

        private void ReadLog(string path, long start)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Seek(start, SeekOrigin.Begin);
                var pending = new StringBuilder();
                var buffer = new byte[8192];
                while (!_stopReading)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read == 0)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    string text = pending.ToString();
                    int end;
                    while ((end = text.IndexOf('\n')) >= 0)
                    {
                        string line = text.Substring(0, end).TrimEnd('\r');
                        text = text.Substring(end + 1);
                        if (line.Length > 0) ParseRawLogLine(false, ParseTime(line), line);
                    }
                    pending.Clear().Append(text);
                }
            }
        }

        private DateTime ParseTime(string line)
        {
            var parser = GetDateTimeFromLog;
            return parser != null ? parser(line) : DateTime.Now;
        }

        /// <summary>Raises BeforeLogLineRead, then shows the line as the subscribers left it.</summary>
        public void ParseRawLogLine(bool isImport, DateTime ParsedDateTime, string LogLine)
        {
            lock (_lock)
            {
                var args = new LogLineEventArgs(LogLine);
                BeforeLogLineRead?.Invoke(isImport, args);
                _shownLines.Add(args.logLine);
                Console.WriteLine(args.logLine);
            }
        }

        /// <summary>Starts an encounter, or continues the current one.</summary>
        public bool SetEncounter(DateTime Time, string Attacker, string Victim)
        {
            InCombat = true;
            return true;
        }

        public void AddCombatAction(MasterSwing Action)
        {
            lock (_lock)
            {
                EncounterSwings.Add(Action);
                Console.WriteLine("  swing: " + Action);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            CloseLog();
            base.OnFormClosed(e);
        }
    }
}
