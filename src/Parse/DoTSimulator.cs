/*
 * Keeps a record for each running DoT or HoT with its owner, target, start, duration and the tick
 * potency worked out when it was gained. ProcessTick drops records more than a second past their
 * end and gathers the running records of the tick's kind on its target. It splits the tick amount
 * among them, sending each share to the plugin as a swing from the effect's owner. With no record
 * the tick goes out whole, and ShowRealDoTTicks also sends it whole alongside the shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// Gives DoT and HoT ticks, which the game reports without a source, to the combatants whose
    /// effects are running on the target.
    /// </summary>
    internal class DoTSimulator : SubsystemBase
    {
        private class DoTRecord
        {
            /// <summary>
            /// Holds the gain line, whose BuffID, ActorID and TargetID identify the effect and
            /// whose Actor gives the owner's per-potency amount.
            /// </summary>
            public BuffEntry Buff;
            public bool IsHoT;
            public DateTime Start;
            public double Duration;
            public decimal Potency;

            /// <summary>
            /// Derived on each read. A 30-second DoT started at t ends at t+30 and is kept until
            /// ProcessTick sees a tick later than t+31.
            /// </summary>
            public DateTime End
            {
                get { return Start.AddSeconds(Duration); }
            }
        }

        private readonly List<DoTRecord> _dots = new List<DoTRecord>();
        private ParseSettings _settings;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            base.Initialize(plugin, config);
        }

        /// <summary>Records a gained DoT or HoT with its tick potency at this moment.</summary>
        public void PrepareDoTBuff(BuffEntry entry)
        {
            Abilities.Proc proc = entry.buff.proc;
            bool isHoT = proc.triggertype == Abilities.TriggerType.HoT;
            // The potency is fixed at gain time, so buffs active then set the weight for every
            // later tick of this application.
            decimal potency = _settings.CombatantHistory.CalculatePotencyBuffEffect(proc.potency, entry.Actor, entry.Target, entry.skillname ?? "", entry.skill, proc, entry.Timestamp, entry.BuffTimeOffset, isHoT ? SwingTypeEnum.HoT : SwingTypeEnum.DoT, entry.ZoneID);

            // a reapplied effect replaces the running one
            _dots.RemoveAll(x => x.Buff.BuffID == entry.BuffID && x.Buff.ActorID == entry.ActorID && x.Buff.TargetID == entry.TargetID);
            // The duration comes from the line's duration when positive, else from the buff's
            // listed duration, else from the proc's.
            _dots.Add(new DoTRecord
            {
                Buff = entry,
                IsHoT = isHoT,
                Start = entry.Timestamp,
                Duration = entry.Duration > 0 ? entry.Duration : (entry.buff.duration > 0 ? entry.buff.duration : proc.duration),
                Potency = potency,
            });
        }

        /// <summary>
        /// A tick on a target: to the one effect it names, else shared among the effects of its
        /// kind running on the target by potency times each owner's amount per potency point.
        /// </summary>
        public void ProcessTick(LogEntry tick, bool isHoT, int buffId)
        {
            // A second of grace keeps an effect eligible for a tick that arrives just after its
            // computed end.
            _dots.RemoveAll(x => x.End.AddSeconds(1) < tick.Timestamp);
            tick.swingtype = isHoT ? SwingTypeEnum.HoT : SwingTypeEnum.DoT;

            List<DoTRecord> running = _dots.Where(x => x.IsHoT == isHoT && x.Buff.TargetID == tick.TargetID && x.Start <= tick.Timestamp).ToList();
            // A named effect is used alone only when exactly one running record has that buff ID.
            // With no match, or several owners of the same buff, the tick is shared among all
            // running records.
            if (buffId != 0 && running.Count(x => x.Buff.BuffID == buffId) == 1)
            {
                running = running.Where(x => x.Buff.BuffID == buffId).ToList();
            }

            // With no known source, the tick is still recorded, as an unattributed whole tick.
            if (running.Count == 0)
            {
                AddWholeTick(tick);
                return;
            }

            // Weights are potency times the owner's learned amount per potency point. For example,
            // potency 30 with amount 2 gives 60, and potency 40 with amount 1 gives 40.
            decimal[] weights = running.Select(x => x.Potency * GetAmountPerPotency(x.Buff.Actor, isHoT)).ToArray();
            decimal total = weights.Sum();
            long amount = tick.amount;
            long given = 0;
            for (int i = 0; i < running.Count; i++)
            {
                // Rounded shares go to all but the last record, which takes the remainder so the
                // shares add up to the tick. For example, 1000 split over weights 60 and 40 gives
                // round(600) = 600 and then 400. With a zero total, the amount is split evenly.
                long share = i == running.Count - 1 ? amount - given : (long)Math.Round(total > 0 ? amount * weights[i] / total : (decimal)amount / running.Count);
                given += share;
                AddShare(tick, running[i], share);
            }

            // Sends the undivided tick too, on top of the shares already sent.
            if (_settings.ShowRealDoTTicks)
            {
                AddWholeTick(tick);
            }
        }

        private static decimal GetAmountPerPotency(Combatant owner, bool isHeal)
        {
            // An unknown owner, or one with no learned value, weighs 1, so only potency decides
            // its share.
            decimal learned = owner == null ? 0 : owner.GetBasePotency(isHeal, false);
            return learned > 0 ? learned : 1;
        }

        private void AddShare(LogEntry tick, DoTRecord dot, long share)
        {
            BuffEntry buff = dot.Buff;
            // The share becomes a separate swing owned by the effect's caster and named after the
            // buff. Names are set only when no combatant is known, matching LogEntry's rule.
            var entry = new LogEntry
            {
                swingtype = tick.swingtype,
                amount = share,
                SkillID = buff.BuffID,
                skill = buff.skill,
                skillname = buff.skillname,
                ActorID = buff.ActorID,
                Actor = buff.Actor,
                actor = buff.Actor == null ? buff.actor : null,
                TargetID = tick.TargetID,
                Target = tick.Target,
                target = tick.Target == null ? tick.target : null,
                DamageType = tick.swingtype.ToString(),
            };
            // Gives the share the tick's text, time and zone so it lands at the same moment as the
            // tick.
            entry.CopyLine(tick);
            _plugin.ProcessLogEntry(entry);
        }

        private void AddWholeTick(LogEntry tick)
        {
            if (string.IsNullOrEmpty(tick.skillname))
            {
                // An unnamed tick is labelled by its swing type, DoT or HoT.
                tick.skillname = tick.swingtype.ToString();
            }
            if (tick.actor == null)
            {
                // The name is read through actor, so "unknown" is set only when neither a name nor
                // a known combatant gives one.
                tick.actor = "unknown";
            }
            tick.DamageType = tick.swingtype.ToString();
            _plugin.ProcessLogEntry(tick);
        }
    }
}
