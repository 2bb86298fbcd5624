using System;
using System.Collections.Generic;
using System.Linq;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// The buffs seen, each from its gain until it is lost or runs out.
    /// </summary>
    internal class BuffHistory : SubsystemBase
    {
        // Ended entries are kept this long for the lookups that reach back in time.
        private const int c_PurgeAfterSeconds = 30;

        private readonly List<BuffEntry> _entries = new List<BuffEntry>();
        private ParseSettings _settings;

        public decimal EchoBuffPercent;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            base.Initialize(plugin, config);
        }

        public void AddBuffWithIDs(BuffEntry entry)
        {
            _entries.Add(entry);
        }

        /// <summary>Ends the newest open entry of that buff from that actor on that target.</summary>
        public void RemoveBuffWithIDs(BuffEntry entry)
        {
            BuffEntry open = _entries.LastOrDefault(x => x.BuffEnded == DateTime.MinValue && x.BuffID == entry.BuffID && x.ActorID == entry.ActorID && x.TargetID == entry.TargetID && x.Timestamp <= entry.Timestamp);
            if (open != null)
            {
                open.BuffEnded = entry.Timestamp;
            }
        }

        private static bool IsActive(BuffEntry entry, DateTime timestamp, int secondsOffset)
        {
            if (entry.Timestamp.AddSeconds(-secondsOffset) > timestamp)
            {
                return false;
            }
            DateTime end = entry.BuffEnded != DateTime.MinValue ? entry.BuffEnded : entry.Timestamp.AddSeconds(entry.Duration);
            return end.AddSeconds(secondsOffset) >= timestamp;
        }

        /// <summary>The entries of that buff from that actor on that target active at that time.</summary>
        public List<BuffEntry> GetBuffForCombatant(uint actorId, uint targetId, DateTime timestamp, int buffId, int secondsOffset = 0)
        {
            return _entries.Where(x => x.BuffID == buffId && x.ActorID == actorId && x.TargetID == targetId && IsActive(x, timestamp, secondsOffset)).ToList();
        }

        /// <summary>Whether a gain of that buff from that actor on that target is still open.</summary>
        public bool HasUntrackedEntry(uint actorId, uint targetId, int buffId, DateTime timestamp)
        {
            return _entries.Any(x => x.BuffEnded == DateTime.MinValue && x.BuffID == buffId && x.ActorID == actorId && x.TargetID == targetId && x.Timestamp <= timestamp);
        }

        /// <summary>The known buffs active on the actor or on the target at that time.</summary>
        public IEnumerable<BuffEntry> GetEffectBuffsForCombatants(uint actorId, uint targetId, DateTime timestamp, int secondsOffset)
        {
            return _entries.Where(x => x.buff != null && x.TargetID != 0 && (x.TargetID == actorId || x.TargetID == targetId) && IsActive(x, timestamp, secondsOffset)).ToList();
        }

        /// <summary>The critical rate, in percent, that the buffs on the actor add at that time.</summary>
        public decimal GetPlayerCritBuffPercent(DateTime timestamp, uint actorId)
        {
            return _entries.Where(x => x.buff != null && x.TargetID == actorId && IsActive(x, timestamp, 0))
                .Sum(x => x.buff.effects.Where(y => y.type == Abilities.EffectType.CritMultiplier).Sum(y => y.amount * (x.buffstacks > 0 ? x.buffstacks : 1)));
        }

        /// <summary>Whether Battle Voice was up on the bard, doubling Foe Requiem.</summary>
        public bool IsDoubleFoeRequiem(Combatant actor, DateTime timestamp)
        {
            return actor != null && GetBuffForCombatant(actor.id, actor.id, timestamp, Abilities.c_BuffIDBattleVoice).Any();
        }

        /// <summary>Ends the open entries that ran out more than the given seconds ago.</summary>
        public void RemoveExpiredBuffEntries(DateTime time, int seconds)
        {
            foreach (BuffEntry entry in _entries.Where(x => x.BuffEnded == DateTime.MinValue && x.Timestamp.AddSeconds(x.Duration + seconds) < time))
            {
                entry.BuffEnded = entry.Timestamp.AddSeconds(entry.Duration);
            }
        }

        /// <summary>Drops the ended entries that no lookup can reach any more.</summary>
        public void PurgeBuffEntries(DateTime time)
        {
            _entries.RemoveAll(x => x.BuffEnded != DateTime.MinValue && x.BuffEnded.AddSeconds(c_PurgeAfterSeconds) < time);
        }
    }
}
