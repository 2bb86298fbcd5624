// STAND-IN for the host program Advanced Combat Tracker: not the host itself, only the members
// the plug-in calls (see README).
using System;

namespace Advanced_Combat_Tracker
{
    /// <summary>One swing of an encounter: a hit, heal, miss, buff or death.</summary>
    public class MasterSwing
    {
        public int SwingType;
        public bool Critical;
        public Dnum Damage;
        public DateTime Time;
        public int TimeSorter;
        public string AttackType;
        public string Attacker;
        public string DamageType;
        public string Victim;

        public MasterSwing(int SwingType, bool Critical, Dnum damage, DateTime Time, int TimeSorter, string theAttackType, string Attacker, string theDamageType, string Victim)
        {
            this.SwingType = SwingType;
            this.Critical = Critical;
            this.Damage = damage;
            this.Time = Time;
            this.TimeSorter = TimeSorter;
            this.AttackType = theAttackType;
            this.Attacker = Attacker;
            this.DamageType = theDamageType;
            this.Victim = Victim;
        }

        public override string ToString()
        {
            return Attacker + " -> " + Victim + ": " + AttackType + " " + Damage + (Critical ? " (critical)" : "") + " [" + DamageType + ", type " + SwingType + "]";
        }
    }

    /// <summary>A swing's amount: a number, or one of the special values below zero.</summary>
    public struct Dnum
    {
        public static Dnum NoDamage => new Dnum(-1);
        public static Dnum Miss => new Dnum(-2);
        public static Dnum Death => new Dnum(-3);
        public static Dnum ThreatPosition => new Dnum(-4);
        public static Dnum Unknown => new Dnum(-9);

        public Dnum(long number)
        {
            Number = number;
        }

        public long Number { get; }

        public static implicit operator long(Dnum value) => value.Number;
        public static implicit operator Dnum(long value) => new Dnum(value);
        public static bool operator ==(Dnum a, Dnum b) => a.Number == b.Number;
        public static bool operator !=(Dnum a, Dnum b) => a.Number != b.Number;
        public override bool Equals(object obj) => obj is Dnum other && other.Number == Number;
        public override int GetHashCode() => Number.GetHashCode();

        public override string ToString()
        {
            switch (Number)
            {
                case -1: return "No Damage";
                case -2: return "Miss";
                case -3: return "Death";
                case -4: return "Threat";
                case -9: return "Unknown";
                default: return Number.ToString();
            }
        }
    }
}
