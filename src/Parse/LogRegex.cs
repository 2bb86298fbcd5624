/*
 * Holds the Defeated patterns for one chat language. ChangeLanguage replaces the whole array with
 * a new one from Build and never changes it in place, so a reader that took the old array keeps a
 * consistent set. Before the first call the array is empty and no line matches.
 */
using System.Text.RegularExpressions;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// The chat messages the parser reads, in the chosen language. Each pattern names the
    /// combatants as "actor" and "target".
    /// </summary>
    internal static class LogRegex
    {
        /// <summary>A combatant was defeated: the target by the actor.</summary>
        public static Regex[] Defeated { get; private set; } = new Regex[0];

        public static void ChangeLanguage(int LanguageID)
        {
            // Values 2, 3 and 4 choose French, German and Japanese. The value 1, and any other
            // value, falls to English.
            switch (LanguageID)
            {
                case 2: // French
                    Defeated = Build(
                        @"^(?<target>.+?) (?:est|sont) vaincue?s? par (?<actor>.+?)\.$",
                        @"^(?<actor>.+?) (?:a|avez) vaincu (?<target>.+?)\.$");
                    break;
                case 3: // German
                    Defeated = Build(
                        @"^(?<target>.+?) (?:wurde|wurden|wurdest) von (?<actor>.+?) besiegt\.$",
                        @"^(?<actor>.+?) (?:hat|hast|habt) (?<target>.+?) besiegt\.$");
                    break;
                case 4: // Japanese
                    Defeated = Build(
                        @"^(?<actor>.+?)は、?(?<target>.+?)を倒した。$");
                    break;
                default: // English
                    Defeated = Build(
                        @"^(?<target>.+?) (?:is|are) defeated by (?<actor>.+?)\.$",
                        @"^(?<actor>.+?) defeats? (?<target>.+?)\.$");
                    break;
            }
        }

        private static Regex[] Build(params string[] patterns)
        {
            var result = new Regex[patterns.Length];
            for (int i = 0; i < patterns.Length; i++)
            {
                // Each pattern is compiled once for each language change and matches without
                // regard to case.
                result[i] = new Regex(patterns[i], RegexOptions.Compiled | RegexOptions.IgnoreCase);
            }
            return result;
        }
    }
}
