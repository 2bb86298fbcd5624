using System;
using System.Collections.Generic;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Resources;

namespace FFXIV_ACT_Plugin.Parse
{
    public enum SwingTypeEnum
    {
        Unknown,
        Autoattack,
        Ability,
        Healing,
        DoT,
        HoT,
        Buff,
    }

    public enum ParseFilterMode
    {
        All,
        Self,
        Party,
        Alliance,
    }

    /// <summary>
    /// One parsed log line on its way to the host. Actor and Target are the known combatants; the
    /// names actor and target give the line's own name when no combatant is known, and the
    /// combatant's name otherwise.
    /// </summary>
    public class LogEntry
    {
        public string Logline;
        public DateTime Timestamp;
        public int TimeInterval;
        public bool IsImport;
        public int ZoneID;
        public int Key;

        public SwingTypeEnum swingtype;
        public Dnum amount;
        public int amount2;
        public bool IsCritical;
        public bool IsParry;
        public string DamageType;

        public int SkillID;
        public string skillname;
        public Abilities.Ability skill;

        public uint ActorID;
        public Combatant Actor;
        public uint TargetID;
        public Combatant Target;

        public int BuffTimeOffset;
        public bool IsDamageShieldApplied;
        public decimal damagePotencyMultiplier;
        public decimal healPotencyMultiplier;

        private string _actor;
        private string _target;

        public string actor
        {
            get { return _actor ?? (Actor != null ? Actor.name : null); }
            set { _actor = value; }
        }

        public string target
        {
            get { return _target ?? (Target != null ? Target.name : null); }
            set { _target = value; }
        }

        /// <summary>Takes the text, time, sorter, import flag and zone of the log line another entry came from.</summary>
        public void CopyLine(LogEntry line)
        {
            Logline = line.Logline;
            Timestamp = line.Timestamp;
            TimeInterval = line.TimeInterval;
            IsImport = line.IsImport;
            ZoneID = line.ZoneID;
        }
    }

    public class BuffEntry : LogEntry
    {
        public enum BuffSource
        {
            Memory,
            Network,
        }

        public BuffSource Source;
        public int BuffID;
        public Abilities.Buff buff;
        public int buffstacks;
        public double Duration;
        public DateTime BuffEnded = DateTime.MinValue;
        public int TargetMaxHP;
        public int ActorMaxHP;
        public byte? AmountByte;
        public int GroundAmount;
        public List<LogEntry> GroundTicks;
    }
}
