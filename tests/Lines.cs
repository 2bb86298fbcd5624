namespace FFXIV_ACT_Plugin.Tests
{
    /// <summary>Log lines as the plug-in's writers lay them out, at a time some seconds past Host.Time.</summary>
    internal static class Lines
    {
        public const uint Alice = 0x10000001;   // bard, the primary player
        public const uint Wren = 0x10000002;    // white mage
        public const uint Mira = 0x10000003;    // scholar
        public const uint Eos = 0x10000004;     // Mira's pet
        public const uint Bob = 0x10000005;     // dragoon
        public const uint Dummy = 0x40000001;

        public static string At(int seconds)
        {
            return "2026-12-14T10:00:" + seconds.ToString("00") + ".0000000+00:00";
        }

        public static string Line(string type, int seconds, params object[] fields)
        {
            return type + "|" + At(seconds) + "|" + string.Join("|", fields);
        }

        public static string[] Combatants()
        {
            return new[]
            {
                Line("02", 0, "10000001", "Alice Archer"),
                Line("03", 0, "10000001", "Alice Archer", "17", "32", "C350", "2710", "0"),
                Line("03", 0, "10000002", "Wren Healer", "18", "32", "9C40", "2710", "0"),
                Line("03", 0, "10000003", "Mira Scholar", "1C", "32", "9C40", "2710", "0"),
                Line("03", 0, "10000004", "Eos", "0", "32", "3E8", "0", "10000003"),
                Line("03", 0, "10000005", "Bob Lancer", "16", "32", "C350", "2710", "0"),
                Line("03", 0, "40000001", "Striking Dummy", "0", "32", "F4240", "0", "0"),
            };
        }

        /// <summary>A memory buff line: 05 gain or 06 loss.</summary>
        public static string Buff(string type, int seconds, int buffId, uint actor, string actorName, uint target, string targetName, string duration, int targetMaxHP)
        {
            return Line(type, seconds, buffId.ToString("x"), actor.ToString("x"), actorName, target.ToString("x"), targetName, duration, "0", targetMaxHP);
        }

        /// <summary>A network buff line: 26 gain or 30 loss.</summary>
        public static string NetworkBuff(string type, int seconds, int buffId, string name, string duration, uint actor, string actorName, uint target, string targetName)
        {
            return Line(type, seconds, buffId.ToString("X2"), name, duration, actor.ToString("X4"), actorName, target.ToString("X4"), targetName, "00", "50000", "40000", "");
        }

        /// <summary>A network ability line with one effect pair in the target's half of the block.</summary>
        public static string Ability(string type, int seconds, uint actor, string actorName, int skill, string skillName, uint target, string targetName, uint flags, uint value)
        {
            var effects = new string[16];
            for (int i = 0; i < 16; i++)
            {
                effects[i] = "0";
            }
            // 21 lines hold the target's effects in fields 8-15, 22 lines in fields 16-23
            int first = type == "21" ? 0 : 8;
            effects[first] = flags.ToString("X");
            effects[first + 1] = value.ToString("X");
            return Line(type, seconds, actor.ToString("X"), actorName, skill.ToString("X"), skillName, target.ToString("X"), targetName) + "|" + string.Join("|", effects) + "|";
        }

        /// <summary>A memory incoming-ability line: the 25 words ScanAbilities lays out.</summary>
        public static string Incoming(int seconds, string actorName, string targetName, int skill, uint actor, int damage)
        {
            var words = new string[25];
            for (int i = 0; i < 25; i++)
            {
                words[i] = "0";
            }
            words[3] = skill.ToString("x");
            words[5] = actor.ToString("x");
            words[17] = ((uint)damage << 16).ToString("x");
            return Line("10", seconds, actorName, targetName) + "|" + string.Join("|", words) + "|900000|1000000";
        }
    }
}
