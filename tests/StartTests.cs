/*
 * Checks plugin start-up through a Host fixture: the plugin writes a dated network log, reads it
 * back through the parser, and passes later lines and setting changes on to the zone tracker and
 * log path. WaitFor and WithCulture are also used by SwingTests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FFXIV_ACT_Plugin.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Polls every 20 ms until the condition holds or the wall-clock deadline passes; it
        /// returns quietly on timeout, so the assertion that follows is what reports a failure.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(20);
            }
        }

        internal static void WithCulture(string name, Action action)
        {
            // The old culture is restored in the finally block, so a throwing action cannot leave
            // this thread parsing numbers in another culture for later tests.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void InitPluginJoinsTheLogFileTheParserAndTheHost()
        {
            using (var host = new Host())
            {
                string file = Path.Combine(host.Folder, "FFXIVLogs", "Network_" + DateTime.Today.ToString("yyyyMMdd") + ".log");
                Assert.Equal(file, host.Form.LogFilePath);
                Assert.True(File.Exists(file));
                StartTests.WaitFor(() => new FileInfo(file).Length > 0);
                // The first line must be a type 253 record with the version, ending in 32
                // lowercase hex digits.
                Assert.Matches(@"^253\|[^|]+\|FFXIV PLUGIN VERSION: [^|]+\|[0-9a-f]{32}$", File.ReadLines(file).First());

                // the version line comes back through the host's reader into the parser
                StartTests.WaitFor(() => host.Form.ShownLines.Any(x => x.EndsWith("] FD:")));
                // Shown lines give the type in hex, so 253 appears as FD, just as 12 would appear
                // as 0C below.
                Assert.Contains(host.Form.ShownLines, x => Regex.IsMatch(x, @"^\[\d\d:\d\d:\d\d\.\d{3}\] FD:$"));

                Assert.EndsWith("] 01:Changed Zone to New Gridania.", host.Line("01|" + Host.Time + "|84|New Gridania|0123456789abcdef0123456789abcdef"));
                Assert.Equal("New Gridania", host.Form.CurrentZone);
                Assert.DoesNotContain(host.Problems, x => x.Contains("New Gridania"));
                // a combatant line without its max MP field is refused, and a stats line without
                // its weapon damage passed over
                host.Line("03|" + Host.Time + "|10000009|Short Line|17|32|C350");
                Assert.Contains(host.Problems, x => x.Contains("Invalid log line: 03|"));
                host.Line("12|" + Host.Time + "|" + string.Join("|", Enumerable.Repeat("0", 15)));
                Assert.DoesNotContain(host.Problems, x => x.Contains("] 0C:"));

                host.Plugin.DeInitPlugin();
                // Once de-initialised, the host hands the line back unparsed; the plugin is then
                // initialised again before the host is disposed.
                Assert.Equal("01|" + Host.Time + "|84|New Gridania", host.Line("01|" + Host.Time + "|84|New Gridania"));
                host.Plugin.InitPlugin(host.Page, host.Status);
            }
        }

        [Fact]
        public void SettingsChangesReachTheirHandlers()
        {
            using (var host = new Host())
            {
                host.Set("LanguageID", 2); // German
                // The zone name field is empty, so the shown name must come from zone 84 in the
                // chosen language.
                Assert.EndsWith("Changed Zone to Neu-Gridania.", host.Line("01|" + Host.Time + "|84|"));

                host.Set("DisableNetworkScan", true);
                Assert.True(host.Plugin.LogParse.Settings.DisableNetworkScan);
                // Turning off the network scan moves logging to a Memory_ file.
                Assert.EndsWith("Memory_" + DateTime.Today.ToString("yyyyMMdd") + ".log", host.Form.LogFilePath);
            }
        }
    }
}
