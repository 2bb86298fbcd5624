using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Advanced_Combat_Tracker;
using Xunit;

// Windows Forms under Mono crashes in libgdiplus when tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FFXIV_ACT_Plugin.Tests
{
    /// <summary>
    /// Plays the host's part as the example does: the stand-in main form, a tab page and a status
    /// label for the plug-in, and InitPlugin; Dispose calls DeInitPlugin.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public const string Time = "2026-12-14T10:00:00.0000000+00:00";

        public readonly FormActMain Form;
        public readonly FFXIV_ACT_Plugin Plugin = new FFXIV_ACT_Plugin();
        public readonly TabPage Page = new TabPage();
        public readonly Label Status = new Label();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ffxiv-plugin-tests-" + Guid.NewGuid().ToString("N"));

        public Host(bool memoryMode = false)
        {
            Form = new FormActMain { AppDataFolder = new DirectoryInfo(Folder) };
            ActGlobals.oFormActMain = Form;
            Plugin.InitPlugin(Page, Status);
            if (memoryMode)
            {
                Set("DisableNetworkScan", true);
            }
        }

        public T Find<T>(string name) where T : Control
        {
            return Page.Controls.Find(name, true).OfType<T>().First();
        }

        /// <summary>Changes a settings control as a person would.</summary>
        public void Set(string name, object value)
        {
            Control control = Page.Controls.Find(name, true).First();
            if (control is CheckBox box) box.Checked = (bool)value;
            else if (control is ComboBox combo) combo.SelectedIndex = (int)value;
            else if (control is NumericUpDown number) number.Value = Convert.ToDecimal(value);
        }

        /// <summary>Gives a line to the host and returns it as the host shows it.</summary>
        public string Line(string line)
        {
            // The host's reader thread shows the plug-in's own log lines too: keep this call's.
            string shown = null;
            Thread caller = Thread.CurrentThread;
            LogLineEventDelegate capture = (isImport, logInfo) =>
            {
                if (Thread.CurrentThread == caller) shown = logInfo.logLine;
            };
            Form.BeforeLogLineRead += capture;
            Form.ParseRawLogLine(false, DateTime.Now, line);
            Form.BeforeLogLineRead -= capture;
            return shown;
        }

        /// <summary>Gives each line to the host; returns the swings they added.</summary>
        public List<MasterSwing> Swings(params string[] lines)
        {
            int before = Form.EncounterSwings.Count;
            foreach (string line in lines)
            {
                Line(line);
            }
            return Form.EncounterSwings.Skip(before).ToList();
        }

        public IEnumerable<string> Problems
        {
            get
            {
                // the host's reader thread may add a line while this one reads
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        return Plugin.ProblemList.Items.Cast<string>().ToList();
                    }
                    catch (InvalidOperationException) when (attempt < 5)
                    {
                    }
                }
            }
        }

        public void Dispose()
        {
            Plugin.DeInitPlugin();
            Form.CloseLog();
            Form.Dispose();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
