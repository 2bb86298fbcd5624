/*
 * Builds a damage, heal or autoattack entry from an incoming-ability line and starts any DoT or
 * HoT that the ability applies. Process decodes the skill, actor and amount from the hex words and
 * resolves both combatants through CombatantHistory. It names and classes the skill, files the
 * entry in SkillHistory and hands it to the plugin. Then it queues one BuffEntry per DoT or HoT
 * buff of the skill with DoTSimulator.PrepareDoTBuff. Initialize must run before Process.
 */
using System;
using FFXIV_ACT_Plugin.Memory;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// Incoming-ability lines: 10|time|actor|target|25 hex words|currentHP|maxHP. The words are
    /// the 100-byte record ScanAbilities lays out: the skill id at bytes 12-15, the actor id at
    /// 20-23 and the damage in the 16 bits at 70-71.
    /// </summary>
    internal class LogParseIncomingAbility : SubsystemBase
    {
        /// <summary>
        /// Word 0 is data[4], after the line type, time, actor and target fields.
        /// </summary>
        private const int c_FirstWord = 4;

        private ParseSettings _settings;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            base.Initialize(plugin, config);
        }

        private static uint Word(string[] data, int index)
        {
            // Index 3 covers bytes 12-15, index 5 bytes 20-23 and index 17 bytes 68-71 of the
            // record.
            return Convert.ToUInt32(data[c_FirstWord + index], 16);
        }

        public void Process(MessageType lineType, LogEntry entry, string[] data)
        {
            CombatantHistory history = _settings.CombatantHistory;

            entry.SkillID = (int)Word(data, 3);
            entry.ActorID = Word(data, 5);
            // Takes the top 16 bits of word 17, so 0x04D20000 gives 1234; values of 0x8000 and up
            // turn negative through the short cast.
            entry.amount = (short)(Word(data, 17) >> 16);

            // The actor is found by id; its raw name is kept only when the lookup fails.
            entry.Actor = history.GetCombatant(entry.ActorID);
            if (entry.Actor == null)
            {
                entry.actor = history.FixCombatantName(data[2]);
            }
            string targetName = history.FixCombatantName(data[3]);
            // The line carries no target id, so the target is found by name, and TargetID is set
            // only on a match.
            entry.Target = history.GetFullCombatant(targetName);
            if (entry.Target == null)
            {
                entry.target = targetName;
            }
            else
            {
                entry.TargetID = entry.Target.id;
            }

            entry.skill = Abilities.Instance.GetAbilityByID(entry.SkillID);
            // An unknown id becomes "skill_" plus the lower-case hex id, so 467 gives "skill_1d3".
            entry.skillname = (SkillList.Instance.GetSkillNameByID(entry.SkillID) ?? "skill_" + entry.SkillID.ToString("x")).ToLower();
            // The autoattack check comes first. Healing needs a known skill with heal data and no
            // damage data, and anything else, unknown skills included, counts as an Ability.
            if (Abilities.Instance.IsAutoattackAbility(entry.SkillID, entry.skillname))
            {
                entry.swingtype = SwingTypeEnum.Autoattack;
            }
            else if (entry.skill != null && entry.skill.heal != null && entry.skill.damage == null)
            {
                entry.swingtype = SwingTypeEnum.Healing;
            }
            else
            {
                entry.swingtype = SwingTypeEnum.Ability;
            }

            // Heals go to the list that GetHealEntryForDamageShield searches when a damage shield
            // is sized.
            if (entry.swingtype == SwingTypeEnum.Healing)
            {
                _settings.SkillHistory.AddHealEntry(entry);
            }
            else
            {
                _settings.SkillHistory.AddSkillEntry(entry);
            }
            _plugin.ProcessLogEntry(entry);

            // Buff lines leave ticking effects out, so a DoT or HoT starts here, from the ability
            // that applies it.
            if (entry.skill != null)
            {
                foreach (Abilities.Buff buff in entry.skill.buffs)
                {
                    if (buff.proc != null && (buff.proc.triggertype == Abilities.TriggerType.DoT || buff.proc.triggertype == Abilities.TriggerType.HoT))
                    {
                        // As on the entry, the name strings are set only when the matching
                        // combatant object is null.
                        var dot = new BuffEntry
                        {
                            Source = BuffEntry.BuffSource.Memory,
                            BuffID = buff.id,
                            buff = buff,
                            skill = entry.skill,
                            skillname = BuffList.Instance.GetBuffNameByID(buff.id).ToLower(),
                            Duration = buff.duration,
                            ActorID = entry.ActorID,
                            Actor = entry.Actor,
                            actor = entry.Actor == null ? entry.actor : null,
                            TargetID = entry.TargetID,
                            Target = entry.Target,
                            target = entry.Target == null ? entry.target : null,
                        };
                        dot.CopyLine(entry);
                        _settings.DoTSimulator.PrepareDoTBuff(dot);
                    }
                }
            }
        }
    }
}
