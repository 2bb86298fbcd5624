/*
 * Turns the network lines ScanPackets writes into entries for the plugin. Process dispatches by
 * line type. Each handler checks the field count, reads hex IDs and amounts, and resolves actor
 * and target to known combatants or else to their lower-cased names. Ability lines are recorded in
 * SkillHistory and then sent, DoT lines are handed to DoTSimulator to credit their owners, and
 * buff lines build a new BuffEntry that updates BuffHistory before a gain is sent.
 */
using System;
using System.Globalization;
using System.Linq;
using FFXIV_ACT_Plugin.Memory;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// The network lines ScanPackets writes (20-30). Abilities, DoT ticks, deaths and buffs become
    /// swings; the other lines are only shown.
    /// </summary>
    internal class LogParseData : SubsystemBase
    {
        /// <summary>
        /// ProcessBuff treats an actor field equal to this value as no actor, the same as 0.
        /// </summary>
        private const uint c_NoActor = 0xE0000000;

        // effect kinds, the low byte of an effect's flags
        private const uint c_EffectMiss = 0x01;
        private const uint c_EffectDamage = 0x03;
        private const uint c_EffectHeal = 0x04;
        private const uint c_EffectBlockedDamage = 0x05;
        private const uint c_EffectParriedDamage = 0x06;

        /// <summary>
        /// The critical bits are read from an effect's flags field, and the large-amount bit from
        /// its value field.
        /// </summary>
        private const uint c_FlagCriticalDamage = 0x2000;
        private const uint c_FlagCriticalHeal = 0x200000;
        private const uint c_ValueLargeAmount = 0x4000;

        // ScanPackets writes the second half of the effect block first. A single-target line's
        // target effects are that second half (fields 8-15), an area line's the first (16-23).
        private const int c_SingleTargetEffects = 8;
        private const int c_AreaTargetEffects = 16;
        /// <summary>
        /// Each effect is a flags field followed by a value field, so eight fields hold four
        /// effects.
        /// </summary>
        private const int c_EffectFields = 8;

        private ParseSettings _settings;

        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            base.Initialize(plugin, config);
        }

        /// <summary>
        /// Line types not listed fall through with no action here.
        /// </summary>
        public void Process(MessageType lineType, LogEntry entry, string[] data)
        {
            switch (lineType)
            {
                case MessageType.NetworkAbility:
                    ProcessAbility(entry, data, c_SingleTargetEffects);
                    break;
                case MessageType.NetworkAOEAbility:
                    ProcessAbility(entry, data, c_AreaTargetEffects);
                    break;
                case MessageType.NetworkDoT:
                    ProcessDoT(entry, data);
                    break;
                case MessageType.NetworkDeath:
                    ProcessDeath(entry, data);
                    break;
                case MessageType.NetworkBuff:
                case MessageType.NetworkBuffRemove:
                    ProcessBuff(lineType, entry, data);
                    break;
            }
        }

        /// <summary>
        /// A short line is logged with its fields joined back together and is then skipped by the
        /// caller.
        /// </summary>
        private bool HasFields(string[] data, int count)
        {
            if (data.Length >= count)
            {
                return true;
            }
            _plugin.LogProblematicCombatLog("Invalid log line: " + string.Join("|", data));
            return false;
        }

        private static uint Hex(string field)
        {
            // An empty field reads as 0. Other text must be hex, optionally with a 0x prefix, or
            // Convert throws.
            return string.IsNullOrEmpty(field) ? 0 : Convert.ToUInt32(field, 16);
        }

        private void SetActor(LogEntry entry, uint id, string name)
        {
            entry.ActorID = id;
            entry.Actor = _settings.CombatantHistory.GetCombatant(entry.ActorID);
            if (entry.Actor == null)
            {
                // The line's name is kept only when no combatant is known, lower-cased; a null
                // name becomes empty.
                entry.actor = (name ?? "").ToLower();
            }
        }

        private void SetTarget(LogEntry entry, uint id, string name)
        {
            entry.TargetID = id;
            entry.Target = _settings.CombatantHistory.GetCombatant(entry.TargetID);
            if (entry.Target == null)
            {
                entry.target = (name ?? "").ToLower();
            }
        }

        /// <summary>
        /// 21/22|time|actorId|actor|skillId|skill|targetId|target|16 effect fields|...: one swing for
        /// the target's first effect that carries damage, a heal or a miss.
        /// </summary>
        private void ProcessAbility(LogEntry entry, string[] data, int firstEffect)
        {
            // Both line kinds must carry all 24 fields, through the end of the area half, even
            // when only the single-target half is read.
            if (!HasFields(data, c_AreaTargetEffects + c_EffectFields))
            {
                return;
            }
            // Fields 2 to 7 are the actor's ID and name, the skill's ID and name, and the target's
            // ID and name.
            SetActor(entry, Hex(data[2]), data[3]);
            entry.SkillID = (int)Hex(data[4]);
            SetTarget(entry, Hex(data[6]), data[7]);
            entry.skill = Abilities.Instance.GetAbilityByID(entry.SkillID);
            // The skill list's name wins over the line's own. Either way it is lower-cased, which
            // is the form IsAutoattackAbility receives below.
            entry.skillname = (SkillList.Instance.GetSkillNameByID(entry.SkillID) ?? data[5]).ToLower();

            // Walks the four effects of the chosen half, two fields at a time.
            for (int i = firstEffect; i < firstEffect + c_EffectFields; i += 2)
            {
                uint flags = Hex(data[i]);
                uint value = Hex(data[i + 1]);
                // For example, flags 0x00002003 give kind 0x03, damage, with the 0x2000 critical
                // bit set.
                uint kind = flags & 0xFF;
                // The amount is normally the value's upper 16 bits, so 0x04D20000 gives 0x04D2,
                // which is 1234.
                long amount = value >> 16;
                if ((value & c_ValueLargeAmount) != 0)
                {
                    // A large amount also uses the low byte as bits 16 to 23. For example,
                    // 0x86A04001 gives 0x86A0 | 0x01 << 16 = 0x186A0, which is 100000.
                    amount = (value >> 16) | ((value & 0xFF) << 16);
                }

                if (kind == c_EffectHeal)
                {
                    entry.swingtype = SwingTypeEnum.Healing;
                    entry.IsCritical = (flags & c_FlagCriticalHeal) != 0;
                    entry.amount = amount;
                    _settings.SkillHistory.AddHealEntry(entry);
                }
                else if (kind == c_EffectDamage || kind == c_EffectBlockedDamage || kind == c_EffectParriedDamage || kind == c_EffectMiss)
                {
                    entry.swingtype = Abilities.Instance.IsAutoattackAbility(entry.SkillID, entry.skillname) ? SwingTypeEnum.Autoattack : SwingTypeEnum.Ability;
                    // A miss never counts as critical, whatever its flags say.
                    entry.IsCritical = kind != c_EffectMiss && (flags & c_FlagCriticalDamage) != 0;
                    entry.IsParry = kind == c_EffectParriedDamage;
                    // A miss carries the special miss amount instead of a number.
                    entry.amount = kind == c_EffectMiss ? ACTWrapper.Dnum_Miss : amount;
                    // The swing is stored in the skill history before it is sent; heals take the
                    // same order above.
                    _settings.SkillHistory.AddSkillEntry(entry);
                }
                else
                {
                    // Other kinds, including empty pairs whose flags read 0, are passed over so a
                    // later effect can supply the swing.
                    continue;
                }
                // Only the first matching effect becomes a swing. If none of the four matches, the
                // line sends nothing.
                _plugin.ProcessLogEntry(entry);
                return;
            }
        }

        /// <summary>24|time|targetId|target|DoT or HoT|amount|buffId</summary>
        private void ProcessDoT(LogEntry entry, string[] data)
        {
            if (!HasFields(data, 6))
            {
                return;
            }
            SetTarget(entry, Hex(data[2]), data[3]);
            // Any type text other than exactly "HoT" counts as a DoT.
            bool isHoT = data[4] == "HoT";
            entry.amount = Hex(data[5]);
            // The buff ID field is optional; 0 tells ProcessTick that the tick names no particular
            // effect.
            int buffId = data.Length > 6 ? (int)Hex(data[6]) : 0;
            // The tick has no actor; DoTSimulator gives it, or its shares, to the owners of the
            // running effects and sends them.
            _settings.DoTSimulator.ProcessTick(entry, isHoT, buffId);
        }

        /// <summary>25|time|victimId|victim|killerId|killer</summary>
        private void ProcessDeath(LogEntry entry, string[] data)
        {
            if (!HasFields(data, 6))
            {
                return;
            }
            // The victim field comes first and becomes the target; the killer becomes the actor.
            SetTarget(entry, Hex(data[2]), data[3]);
            SetActor(entry, Hex(data[4]), data[5]);
            entry.swingtype = SwingTypeEnum.Ability;
            entry.amount = ACTWrapper.Dnum_Death;
            entry.skillname = "death";
            _plugin.ProcessLogEntry(entry);
        }

        /// <summary>
        /// 26/30|time|buffId|buff|duration|actorId|actor|targetId|target|extra|targetMaxHP|actorMaxHP
        /// </summary>
        private void ProcessBuff(MessageType lineType, LogEntry original, string[] data)
        {
            // Fields through index 9, the extra field, are required; the two max HP fields are
            // optional.
            if (!HasFields(data, 10))
            {
                return;
            }
            // A new entry is built because BuffHistory keeps it. CopyLine brings over the line's
            // text, time and zone.
            var entry = new BuffEntry
            {
                Source = BuffEntry.BuffSource.Network,
                swingtype = SwingTypeEnum.Buff,
                amount = ACTWrapper.Dnum_Unknown,
            };
            entry.CopyLine(original);
            entry.BuffID = (int)Hex(data[2]);
            entry.buff = Abilities.Instance.GetBuffById(entry.BuffID);
            // The buff list's name is used when it is non-empty, else the line's own name,
            // lower-cased either way.
            entry.skillname = (BuffList.Instance.GetBuffNameByID(entry.BuffID) is string name && name.Length > 0 ? name : data[3]).ToLower();
            // A missing or non-numeric duration leaves 0, which the fallback further down
            // replaces.
            double.TryParse(data[4], NumberStyles.Float, CultureInfo.InvariantCulture, out entry.Duration);

            // The target is set first because the actor fallback below needs TargetID.
            SetTarget(entry, Hex(data[7]), data[8]);
            uint actorId = Hex(data[5]);
            // An unknown source on a self-targeted buff is the target itself.
            if (actorId == c_NoActor)
            {
                actorId = 0;
            }
            // The fallback applies only to a known buff whose target type is Self; an unknown buff
            // keeps actor 0.
            if (actorId == 0 && entry.buff != null && entry.buff.targettype == Abilities.TargetType.Self)
            {
                actorId = entry.TargetID;
            }
            SetActor(entry, actorId, data[6]);

            if (entry.buff != null)
            {
                // Links the ability that grants this buff, so the swing carries it as its skill.
                entry.skill = Abilities.Instance.GetAbilityByBuffId(entry.buff.id);
                // The extra field is the stack count only for a buff with a stacking effect.
                if (entry.buff.effects.Any(x => x.isstacked))
                {
                    // The stack count is hex, for example "3" gives 3 stacks; for other buffs
                    // buffstacks stays 0.
                    entry.buffstacks = (int)Hex(data[9]);
                }
            }
            // The max HP fields are decimal, unlike the hex IDs, and a value that doesn't parse
            // leaves the field at 0.
            if (data.Length > 10 && int.TryParse(data[10], out int targetMaxHP))
            {
                entry.TargetMaxHP = targetMaxHP;
            }
            if (data.Length > 11 && int.TryParse(data[11], out int actorMaxHP))
            {
                entry.ActorMaxHP = actorMaxHP;
            }
            if (entry.Duration <= 0)
            {
                // With no usable duration and no known buff, the entry is kept open for 9999
                // seconds, so only a loss line or that long wait ends it.
                entry.Duration = entry.buff != null && entry.buff.duration > 0 ? entry.buff.duration : 9999.0;
            }

            // A gain closes the open entry it refreshes; a loss just closes it.
            _settings.BuffHistory.RemoveBuffWithIDs(entry);
            // Only a gain is stored and sent; a loss line stops here once its open entry is
            // closed.
            if (lineType == MessageType.NetworkBuff)
            {
                _settings.BuffHistory.AddBuffWithIDs(entry);
                _plugin.ProcessLogEntry(entry);
            }
        }
    }
}
