/*
 * Exercises the memory side without the game. It checks that the scanners start, wait and stop. It
 * also calls LogOutput directly with raw chat records and with party, combatant and buff events,
 * then reads back the day log file it writes. The tests wait on that file, because the lines show
 * up there only after the call returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FFXIV_ACT_Plugin.Memory;
using Xunit;

namespace FFXIV_ACT_Plugin.Tests
{
    public class MemoryTests
    {
        /// <summary>
        /// Builds the day file path: the kind, an underscore, today's date as yyyyMMdd, then
        /// ".log".
        /// </summary>
        private static string DayFile(string folder, string kind)
        {
            return Path.Combine(folder, kind + "_" + DateTime.Today.ToString("yyyyMMdd") + ".log");
        }

        [Fact]
        public void WithoutTheGameTheScannersWaitAndStop()
        {
            using (var host = new Host())
            {
                host.Form.Show();
                // No game process is found here, so the scanners started below have nothing to
                // read.
                Assert.False(ReadMemory.Instance.ValidateProcessMember());

                string folder = Path.Combine(host.Folder, "memory");
                // DisableNetworkScan is why ScanPackets stays null, and EnableScanHPPercent is why
                // ScanHPPercent is created.
                var settings = new MemoryScanSettings { LogFileFolder = folder, DisableNetworkScan = true, EnableScanHPPercent = true };
                var memory = new Memory.Memory();
                memory.Initialize(host.Plugin, settings);
                Assert.NotNull(settings.ScanCombatants);
                Assert.NotNull(settings.ScanAbilities);
                Assert.NotNull(settings.ScanLogBuffer);
                Assert.NotNull(settings.ScanHPPercent);
                Assert.Null(settings.ScanPackets);

                string file = DayFile(folder, "Memory");
                // The wait ends when the version line exists, and the sleep gives the scanner
                // threads time to run before they are stopped.
                StartTests.WaitFor(() => new FileInfo(file).Length > 0);
                System.Threading.Thread.Sleep(500);
                memory.Uninitialize();
                // Uninitialize clears the scanner and LogOutput references from the settings.
                Assert.Null(settings.ScanCombatants);
                Assert.Null(settings.LogOutput);
                // nothing but the version line: no game, nothing read, no error
                Assert.StartsWith("253|", File.ReadAllLines(file).Single());
            }
        }

        /// <summary>
        /// A raw chat record is 4 bytes of seconds since 1970, then 4 bytes of code, then UTF-8
        /// text, in the machine's byte order.
        /// </summary>
        private static byte[] Chat(int seconds, int code, string text)
        {
            return BitConverter.GetBytes(seconds).Concat(BitConverter.GetBytes(code)).Concat(Encoding.UTF8.GetBytes(text)).ToArray();
        }

        /// <summary>
        /// Waits for at least count lines in the file. It then drops the first (version) line and
        /// cuts each line at its last '|', which removes the final field before the comparisons.
        /// </summary>
        private static List<string> Written(string file, int count)
        {
            StartTests.WaitFor(() => File.ReadAllLines(file).Length >= count);
            return File.ReadAllLines(file).Skip(1).Select(x => x.Substring(0, x.LastIndexOf('|'))).ToList();
        }

        [Fact]
        public void LogOutputChecksChatMessagesAndWritesTheirFields()
        {
            using (var host = new Host())
            {
                var settings = new MemoryScanSettings { LogFileFolder = Path.Combine(host.Folder, "chat") };
                var output = new LogOutput();
                output.Initialize(host.Plugin, settings);
                // Unix seconds for the current moment, so the record's time passes the date check
                // that time 0 fails below.
                int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                // Time 0 fails the date check, code 0 fails the code check, the third record has
                // no ':' delimiters, and only the fourth is written.
                output.LogChatMessage(Chat(0, 0x39, ":Alice:hello"));
                output.LogChatMessage(Chat(now, 0, ":Alice:hello"));
                output.LogChatMessage(Chat(now, 0x39, "no delimiters"));
                output.LogChatMessage(Chat(now, 0x39, ":Alice:a|b\nc"));
                // A count of 2 means the version line plus the one valid chat line.
                List<string> lines = Written(settings.LogFileName, 2);
                output.Uninitialize();

                Assert.Contains(host.Problems, x => x.EndsWith("Unable to parse logline date/time."));
                Assert.Contains(host.Problems, x => x.EndsWith("Unable to parse logline event code."));
                Assert.Contains(host.Problems, x => x.EndsWith("no delimiters: Unable to find log line delimiters."));
                Assert.Single(lines);
                // In the written line, '|' in the text became ':' and the newline became a space.
                Assert.Matches(@"^00\|[^|]+\|0039\|Alice\|a:b c$", lines[0]);
            }
        }

        [Fact]
        public void LogOutputWritesPartyAndCombatantFields()
        {
            using (var host = new Host())
            {
                var settings = new MemoryScanSettings { LogFileFolder = Path.Combine(host.Folder, "fields"), DisableCombatLog = true };
                var output = new LogOutput();
                output.Initialize(host.Plugin, settings);
                int now = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                // An empty party is written as a count of 0 followed by an empty field.
                output.LogPartyList(DateTime.Now, 0, new List<uint>());
                output.LogPartyList(DateTime.Now, 2, new List<uint> { 0x10000001, 0x10000002 });
                // Numbers are written in lowercase hex: job 23 becomes 17, level 50 becomes 32,
                // 50000 becomes c350 and 10000 becomes 2710. The owner ID comes last.
                output.LogCombatantEvent(MessageType.AddCombatant, DateTime.Now, 0x10000001, 0x10000009, "Alice Archer", 23, 50, 50000, 10000);
                // with the combat log disabled only codes 0x38 and 0x39 are written
                output.LogChatMessage(Chat(now, 0x2a9, ":Alice:hits"));
                output.LogChatMessage(Chat(now, 0x38, ":Alice:echo"));
                // the buff's duration is written with a point on a machine with a decimal comma
                StartTests.WithCulture("de-DE", () => output.LogMemoryBuffEvent(MessageType.AddBuff, DateTime.Now, 0x82, "Alice Archer", 0x10000001, "Alice Archer", 0x10000001, 2.5f, 0, 50000));
                // Six lines means the version line plus five events; the 0x2a9 chat adds none, as
                // the count check below confirms.
                List<string> lines = Written(settings.LogFileName, 6);
                output.Uninitialize();

                Assert.Equal(new[] { "11", "0", "" }, lines[0].Split('|').Where((x, i) => i != 1));
                Assert.EndsWith("|2|10000001|10000002", lines[1]);
                Assert.EndsWith("|10000001|Alice Archer|17|32|c350|2710|10000009", lines[2]);
                Assert.EndsWith("|0038|Alice|echo", lines[3]);
                // Under de-DE, 2.5f is still written as "2.50", with two decimals.
                Assert.EndsWith("|82|10000001|Alice Archer|10000001|Alice Archer|2.50|0|50000", lines[4]);
                Assert.Equal(5, lines.Count);
            }
        }

        [Fact]
        public void PlayerStatsChangeRules()
        {
            // These cases show the rules: no old stats counts as changed, no new stats as
            // unchanged, equal stats as unchanged, and a single differing Str or WeaponDmg as
            // changed.
            var scanner = new ScanCombatants();
            var player = new Player { JobID = 23, Str = 100, WeaponDmg = 40 };
            Assert.True(scanner.HasPlayerStatsChanged(null, player));
            Assert.False(scanner.HasPlayerStatsChanged(player, null));
            Assert.False(scanner.HasPlayerStatsChanged(player, new Player { JobID = 23, Str = 100, WeaponDmg = 40 }));
            Assert.True(scanner.HasPlayerStatsChanged(player, new Player { JobID = 23, Str = 100, WeaponDmg = 41 }));
            Assert.True(scanner.HasPlayerStatsChanged(player, new Player { JobID = 23, Str = 101, WeaponDmg = 40 }));
        }
    }
}
