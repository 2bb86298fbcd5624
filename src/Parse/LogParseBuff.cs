/*
 * Turns a split buff log line into a BuffEntry that replaces the caller's entry, resolving the
 * buff, its ability, the actor and the target from hex ID fields, and filling the stack count and
 * max HP values when present. Only when DisableNetworkScan is set does it go on to update
 * BuffHistory. An add line either refreshes a matching entry recorded from another source or
 * records the new buff and hands it to the plugin's log processing, while any other line type
 * removes the buff. ProcessBuffDamageShieldAndDoT works on a finished BuffEntry: it sets a shield
 * amount from max HP or from a matching heal in SkillHistory, and readies DoT, HoT or
 * ground-effect tracking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using FFXIV_ACT_Plugin.Memory;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Parse;

public class LogParseBuff : SubsystemBase
{
    private ParseSettings _settings;

    internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
    {
        // The as-cast leaves _settings null if config is not a ParseSettings, and every later use
        // of it would then throw.
        _settings = config as ParseSettings;
        base.Initialize(plugin, config);
    }

    public void Process(MessageType lineType, ref LogEntry originalEntry, string[] data)
    {
        var entry = new BuffEntry
        {
            Logline = originalEntry.Logline,
            Timestamp = originalEntry.Timestamp,
            TimeInterval = originalEntry.TimeInterval,
            IsImport = originalEntry.IsImport,
            ZoneID = originalEntry.ZoneID
        };
        // Because the parameter is by ref, the caller sees the new BuffEntry even when the method
        // returns early below.
        originalEntry = entry;
        entry.Source = BuffEntry.BuffSource.Memory;
        entry.BuffID = Convert.ToInt32(data[2], 16);
        entry.buff = Abilities.Instance.GetBuffById(entry.BuffID);
        entry.TargetID = Convert.ToUInt32(data[5], 16);
        entry.Target = _settings.CombatantHistory.GetCombatant(entry.TargetID);
        if (entry.Target == null)
        {
            // The raw name field is kept only when the target ID is not in CombatantHistory.
            entry.target = data[6] ?? "";
        }

        entry.ActorID = Convert.ToUInt32(data[3], 16);
        // This one actor ID is treated the same as no actor.
        if (entry.ActorID == 3758096384u)
        {
            entry.ActorID = 0u;
        }

        // A self-targeted buff with no actor is credited to its target, so the actor lookup below
        // uses the target's ID.
        if (entry.ActorID == 0u && entry.buff != null && entry.buff.targettype == Abilities.TargetType.Self)
        {
            entry.ActorID = entry.TargetID;
        }

        entry.Actor = _settings.CombatantHistory.GetCombatant(entry.ActorID);
        if (entry.Actor == null)
        {
            entry.actor = _settings.CombatantHistory.FixCombatantName(data[4]) ?? "";
        }

        entry.swingtype = SwingTypeEnum.Buff;
        if (entry.buff != null)
        {
            entry.skill = Abilities.Instance.GetAbilityByBuffId(entry.buff.id);
            // The stack count in field 8 is parsed as hex, and only for buffs that have at least
            // one stacking effect.
            if (entry.buff.effects.Any(x => x.isstacked))
            {
                entry.buffstacks = Convert.ToInt32(data[8], 16);
            }
        }

        entry.skillname = BuffList.Instance.GetBuffNameByID(entry.BuffID).ToLower();
        entry.amount = ACTWrapper.Dnum_Unknown;
        // Fields 9 and 10 are optional and are parsed as decimal, not hex.
        if (data.Length > 9)
        {
            entry.TargetMaxHP = Convert.ToInt32(data[9]);
        }

        if (data.Length > 10)
        {
            entry.ActorMaxHP = Convert.ToInt32(data[10]);
        }

        // With network scanning enabled, the entry is built but BuffHistory is neither updated nor
        // handed on.
        if (!_settings.DisableNetworkScan)
        {
            return;
        }

        if (lineType == MessageType.AddBuff)
        {
            // Field 7 wins when it parses to a positive number, then the catalog duration, and
            // otherwise the fixed 9999 fallback.
            if (double.TryParse(data[7], NumberStyles.Float, CultureInfo.InvariantCulture, out var duration) && duration > 0.0)
            {
                entry.Duration = duration;
            }
            else if (entry.buff != null && entry.buff.duration > 0)
            {
                entry.Duration = entry.buff.duration;
            }
            else
            {
                entry.Duration = 9999.0;
            }

            var buffForCombatant = _settings.BuffHistory.GetBuffForCombatant(entry.ActorID, entry.TargetID, entry.Timestamp, entry.BuffID, 2);
            if (buffForCombatant.Any())
            {
                // More than one match is ambiguous, so it is logged and nothing is recorded.
                if (buffForCombatant.Count > 1)
                {
                    _plugin.LogProblematicCombatLog("[" + buffForCombatant.Count + "] buffs for [" + entry.skillname + "] + from Actor [" + entry.actor + "]  on Target [" + entry.target + "].");
                    return;
                }

                // A match from another source is updated in place instead of being added a second
                // time.
                if (buffForCombatant[0].Source != entry.Source)
                {
                    if (buffForCombatant[0].BuffEnded != DateTime.MinValue)
                    {
                        // An entry that already has an end time is reopened by clearing it,
                        // keeping its old duration and timestamp.
                        buffForCombatant[0].BuffEnded = DateTime.MinValue;
                        return;
                    }

                    // duration is still 0 here when parsing failed, so a bad duration field never
                    // overwrites the existing one.
                    if (duration > 0.0)
                    {
                        buffForCombatant[0].Duration = duration;
                        buffForCombatant[0].Timestamp = entry.Timestamp;
                    }

                    return;
                }
            }

            // DoT, HoT and ground-effect buffs are neither added to BuffHistory nor processed on
            // this path.
            if (entry.buff != null && entry.buff.proc != null && entry.buff.proc.triggertype is Abilities.TriggerType.DoT or Abilities.TriggerType.HoT or Abilities.TriggerType.GroundAoe)
            {
                return;
            }

            if (_settings.BuffHistory.HasUntrackedEntry(entry.ActorID, entry.TargetID, entry.BuffID, entry.Timestamp))
            {
                return;
            }

            _settings.BuffHistory.AddBuffWithIDs(entry);
            _plugin.ProcessLogEntry(entry);
        }
        else
        {
            // Every line type other than AddBuff is handled as a removal.
            _settings.BuffHistory.RemoveBuffWithIDs(entry);
        }
    }

    /// <summary>
    /// Stoneskin and Divine Veil shields are worth 10% of max HP, taking the line's value when it
    /// is positive and the combatant's stored max_hp otherwise.
    /// </summary>
    public void ProcessBuffDamageShieldAndDoT(BuffEntry entry)
    {
        if (!_settings.DisableDamageShield && entry.buff != null && entry.buff.damageshield)
        {
            if (entry.buff.id == Abilities.c_BuffIDStoneskin)
            {
                if (entry.Actor != null && entry.Target != null)
                {
                    // Integer division truncates, so for example a target max HP of 12345 gives
                    // 123450 / 100 = 1234.
                    entry.amount = ((entry.TargetMaxHP > 0) ? entry.TargetMaxHP : entry.Target.max_hp) * 10 / 100;
                }

                entry.DamageType = "DamageShield";
            }
            else if (entry.buff.id == Abilities.c_BuffIDDivineVeil1 || entry.buff.id == Abilities.c_BuffIDDivineVeil2)
            {
                if (entry.Actor != null)
                {
                    // Divine Veil is sized from the actor's HP, not the target's, and needs only
                    // the actor to be known.
                    entry.amount = ((entry.ActorMaxHP > 0) ? entry.ActorMaxHP : entry.Actor.max_hp) * 10 / 100;
                }

                entry.DamageType = "DamageShield";
            }
            else
            {
                // Other shields copy the amount of the matching heal, scaled by a per-skill
                // factor, for example a 1000 heal from Aspected Benefic gives 1700.
                var healEntryForDamageShield = _settings.SkillHistory.GetHealEntryForDamageShield(entry.TargetID, entry.ActorID);
                if (healEntryForDamageShield != null)
                {
                    // Only a critical Adloquium heal is doubled, for example 800 gives 1600. A
                    // non-critical one falls through to the plain copy below.
                    if (healEntryForDamageShield.skill != null && healEntryForDamageShield.SkillID == Abilities.c_SkillIDAdloquium && healEntryForDamageShield.IsCritical)
                    {
                        entry.amount = (int)((decimal)healEntryForDamageShield.amount * 2m);
                    }
                    else if (healEntryForDamageShield.skill != null && healEntryForDamageShield.SkillID == Abilities.c_SkillIDAspectedBenefic)
                    {
                        entry.amount = (int)((decimal)healEntryForDamageShield.amount * 1.7m);
                    }
                    else if (healEntryForDamageShield.skill != null && healEntryForDamageShield.SkillID == Abilities.c_SkillIDAspectedHelios)
                    {
                        // The cast to int truncates, so for example a 1001 heal gives 1501.5,
                        // stored as 1501.
                        entry.amount = (int)((decimal)healEntryForDamageShield.amount * 1.5m);
                    }
                    else
                    {
                        entry.amount = healEntryForDamageShield.amount;
                    }

                    entry.IsCritical = healEntryForDamageShield.IsCritical;
                    entry.DamageType = "DamageShield";
                    // The heal is flagged as already having fed a shield.
                    healEntryForDamageShield.IsDamageShieldApplied = true;
                }
            }
        }

        // Returns when either buff or buff.proc is null.
        if (entry.buff is not {proc: not null})
        {
            return;
        }

        if (entry.buff.proc.triggertype is Abilities.TriggerType.HoT or Abilities.TriggerType.DoT)
        {
            _settings.DoTSimulator.PrepareDoTBuff(entry);
        }
        else if (entry.buff.proc.triggertype == Abilities.TriggerType.GroundAoe)
        {
            // A null AmountByte leaves GroundAmount as it was.
            if (entry.AmountByte.HasValue)
            {
                entry.GroundAmount = entry.AmountByte.GetValueOrDefault();
            }

            // Each ground-effect buff starts with an empty tick list.
            entry.GroundTicks = new List<LogEntry>();
        }
    }
}
