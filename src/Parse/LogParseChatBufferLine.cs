/*
 * Reads chat lines into their code and text. Only when network scanning is disabled does it also
 * turn a defeat message into a death swing. That swing carries the actor and target named in the
 * message, resolved to known combatants where possible.
 */
using System;
using System.Text.RegularExpressions;
using FFXIV_ACT_Plugin.Memory;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// Chat lines: 00|time|code|source|message. With network scanning disabled there is no death
    /// line, so a defeat message becomes the death.
    /// </summary>
    internal class LogParseChatBufferLine : SubsystemBase
    {
        private ParseSettings _settings;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            base.Initialize(plugin, config);
        }

        public void Process(MessageType lineType, LogEntry entry, string[] data)
        {
            // A line needs at least five fields; shorter ones are logged and dropped.
            if (data.Length < 5)
            {
                _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
                return;
            }
            // The code field must be hex, so "1A" gives Key 26.
            entry.Key = Convert.ToInt32(data[2], 16);
            // A message split on its own separators is rejoined with colons, so the pieces "a" and
            // "b" become "a:b".
            string message = string.Join(":", data, 4, data.Length - 4);
            entry.Logline = data[3] + ":" + message;

            // With scanning on, the network death line is the source of deaths, and this path
            // would count each death twice.
            if (!_settings.DisableNetworkScan)
            {
                return;
            }
            foreach (Regex regex in LogRegex.Defeated)
            {
                Match match = regex.Match(message);
                if (match.Success)
                {
                    // Only the first pattern that matches counts, so a message makes at most one
                    // death.
                    ProcessDeath(entry, match.Groups["actor"].Value, match.Groups["target"].Value);
                    return;
                }
            }
        }

        private void ProcessDeath(LogEntry entry, string actor, string target)
        {
            CombatantHistory history = _settings.CombatantHistory;
            // Both names are normalized before lookup so they match the names the history stores.
            actor = history.FixCombatantName(actor);
            target = history.FixCombatantName(target);

            // A known combatant supplies the ID, and the name then comes from it. Otherwise only
            // the message's name is kept and the ID stays unset.
            entry.Actor = history.GetFullCombatant(actor);
            if (entry.Actor == null)
            {
                entry.actor = actor;
            }
            else
            {
                entry.ActorID = entry.Actor.id;
            }
            entry.Target = history.GetFullCombatant(target);
            if (entry.Target == null)
            {
                entry.target = target;
            }
            else
            {
                entry.TargetID = entry.Target.id;
            }

            entry.swingtype = SwingTypeEnum.Ability;
            // The special death amount together with the "death" skill marks this swing as a death
            // rather than damage.
            entry.amount = ACTWrapper.Dnum_Death;
            entry.skillname = "death";
            _plugin.ProcessLogEntry(entry);
        }
    }
}
