using System;
using System.Collections.Generic;
using System.Linq;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// The recent abilities and heals, kept for a few seconds so that later lines can refer to
    /// them (a damage shield is sized from the heal that applied it).
    /// </summary>
    internal class SkillHistory : SubsystemBase
    {
        public DateTime LastFlushEvent = DateTime.MinValue;

        private readonly List<LogEntry> _skillEntries = new List<LogEntry>();
        private readonly List<LogEntry> _healEntries = new List<LogEntry>();

        public void AddSkillEntry(LogEntry entry)
        {
            _skillEntries.Add(entry);
        }

        public void AddHealEntry(LogEntry entry)
        {
            _healEntries.Add(entry);
        }

        public void RemoveSkillEntriesByDuration(DateTime time, int seconds)
        {
            _skillEntries.RemoveAll(x => x.Timestamp.AddSeconds(seconds) < time);
        }

        public void RemoveHealEntriesByDuration(DateTime time, int seconds)
        {
            _healEntries.RemoveAll(x => x.Timestamp.AddSeconds(seconds) < time);
        }

        /// <summary>The newest heal from that actor on that target whose shield is not yet applied.</summary>
        public LogEntry GetHealEntryForDamageShield(uint targetId, uint actorId)
        {
            return _healEntries.LastOrDefault(x => x.TargetID == targetId && x.ActorID == actorId && !x.IsDamageShieldApplied);
        }
    }
}
