/*
 * Turns a flying-text line into a DoT or HoT tick for the DoT simulator. Process parses the three
 * hex type fields and returns early on every other combination. It then fills in the entry's
 * target and amount and passes the entry to DoTSimulator.ProcessTick. Initialize must run before
 * Process, since Process reads its history and simulator from the stored settings.
 */
using System;
using FFXIV_ACT_Plugin.Memory;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// Flying-text lines: 07|time|type1|type2|skill|targetId|target|amount|... The scanner keeps
    /// two kinds: both types 0 (a DoT tick) and type2 12 with type1 5 and skill 0 (a HoT tick).
    /// </summary>
    internal class LogParseFlyingText : SubsystemBase
    {
        private ParseSettings _settings;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            base.Initialize(plugin, config);
        }

        public void Process(MessageType lineType, LogEntry entry, string[] data)
        {
            // Fields 2 to 4 are hex, so "0c" parses to 12; text that is not hex throws
            // FormatException.
            int type1 = Convert.ToInt32(data[2], 16);
            int type2 = Convert.ToInt32(data[3], 16);
            int skill = Convert.ToInt32(data[4], 16);

            bool isHoT;
            if (type1 == 0 && type2 == 0)
            {
                isHoT = false;
            }
            else if (type2 == 12 && type1 == 5 && skill == 0)
            {
                isHoT = true;
            }
            else
            {
                return;
            }

            entry.TargetID = Convert.ToUInt32(data[5], 16);
            entry.Target = _settings.CombatantHistory.GetCombatant(entry.TargetID);
            if (entry.Target == null)
            {
                // With no combatant known for the id, the name from the line is kept, lower-cased,
                // so the tick still has a target.
                entry.target = data[6].ToLower();
            }
            // The amount is decimal, unlike the hex fields above, so "1a" here would throw.
            entry.amount = Convert.ToInt32(data[7]);
            _settings.DoTSimulator.ProcessTick(entry, isHoT, 0);
        }
    }
}
