using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Advanced_Combat_Tracker;

namespace Example
{
    /// <summary>
    /// Plays the host's part: the host's main form with a tab for the plug-in and a status label,
    /// InitPlugin, an optional import of a log file, and DeInitPlugin when the form closes.
    /// Usage: Example.exe [log file to import]
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var form = new FormActMain { Width = 900, Height = 650 };
            ActGlobals.oFormActMain = form;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var pluginPage = new TabPage("Plugin");
            tabs.TabPages.Add(pluginPage);
            var status = new Label { Dock = DockStyle.Bottom };
            form.Controls.Add(tabs);
            form.Controls.Add(status);

            var plugin = new FFXIV_ACT_Plugin.FFXIV_ACT_Plugin();
            plugin.InitPlugin(pluginPage, status);

            // The import runs beside the UI thread, which the plug-in marshals its problem list onto.
            form.Shown += (sender, e) =>
            {
                if (args.Length > 0)
                {
                    new Thread(() =>
                    {
                        foreach (string line in File.ReadLines(args[0]))
                        {
                            form.ParseRawLogLine(true, form.GetDateTimeFromLog(line), line);
                        }
                    }) { IsBackground = true }.Start();
                }
            };
            form.FormClosing += (sender, e) => plugin.DeInitPlugin();
            Application.Run(form);
        }
    }
}
