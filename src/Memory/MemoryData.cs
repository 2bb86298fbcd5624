/*
 * Plain data holders for values read from the game and a numbered MessageType enum. None of the
 * classes has behaviour, only public fields for other code to fill and read.
 */
using System;

namespace FFXIV_ACT_Plugin.Memory
{
    /// <summary>
    /// Every member's number is set explicitly, so reordering or inserting members leaves the
    /// existing numbers unchanged. The list has gaps, for example between OutgoingAbility and
    /// IncomingAbility.
    /// </summary>
    public enum MessageType
    {
        LogLine = 0,
        ChangeZone = 1,
        ChangePrimaryPlayer = 2,
        AddCombatant = 3,
        RemoveCombatant = 4,
        AddBuff = 5,
        RemoveBuff = 6,
        FlyingText = 7,
        OutgoingAbility = 8,
        IncomingAbility = 10,
        PartyList = 11,
        PlayerStats = 12,
        CombatantHP = 13,
        NetworkStartsCasting = 20,
        NetworkAbility = 21,
        NetworkAOEAbility = 22,
        NetworkCancelAbility = 23,
        NetworkDoT = 24,
        NetworkDeath = 25,
        NetworkBuff = 26,
        NetworkTargetIcon = 27,
        NetworkRaidMarker = 28,
        NetworkTargetMarker = 29,
        NetworkBuffRemove = 30,
        Debug = 251,
        PacketDump = 252,
        Version = 253,
        Error = 254,
        Timer = 255,
    }

    /// <summary>One entry of the game's combatant array.</summary>
    public class Combatant
    {
        /// <summary>
        /// OwnerID links a combatant to the ID of another combatant. The plug-in's pet combining
        /// treats an owner id above zero as a link to an owner.
        /// </summary>
        public uint ID;
        public uint OwnerID;
        public int Order;
        public byte type;
        public IntPtr Pointer;
        public string Name;
        public byte Job;
        public byte Level;
        /// <summary>
        /// Each resource comes as a current and maximum pair, so percentages can be computed from
        /// one snapshot.
        /// </summary>
        public int CurrentHP;
        public int MaxHP;
        public int CurrentMP;
        public int MaxMP;
        public int CurrentTP;
        public int MaxTP;
        public int CurrentGP;
        public int MaxGP;
        public int CurrentCP;
        public int MaxCP;
        public float PosX;
        public float PosY;
        public float PosZ;
        /// <summary>
        /// The cast fields describe the combatant's current cast and are meaningful only while
        /// IsCasting is true.
        /// </summary>
        public bool IsCasting;
        public int CastBuffID;
        public uint CastTargetID;
        public float CastDurationCurrent;
        public float CastDurationMax;
    }

    /// <summary>A status effect on a combatant; SkillID holds the status id.</summary>
    public class Effect
    {
        public ushort SkillID;
        public ushort Unknown1;
        public float Timer;
        public uint ActorID;
        public string ActorName;
        public uint TargetID;
        public string TargetName;
        /// <summary>
        /// Target and the other Combatant references are filled alongside the numeric ids. They can
        /// be null where no combatant matched an id.
        /// </summary>
        public Combatant Target;
    }

    /// <summary>A damage or heal number shown over a combatant.</summary>
    public class FlyingText
    {
        public uint ID;
        public uint TargetID;
        public Combatant Target;
        public int Type1;
        public int Type2;
        public int SkillID;
        public int Amount;
        public int ComboAmount;
        public int unknown1;
        public int unknown2;
        public int unknown3;
        public int unknown4;
    }

    /// <summary>One 100-byte record of a combatant's incoming abilities.</summary>
    public class IncomingAbility
    {
        /// <summary>
        /// data keeps the record's raw bytes. The fields that follow hold values taken from it.
        /// </summary>
        public byte[] data;
        public int code1;
        public int sequenceid;
        public int skillid;
        public uint actorid;
        public string actorname;
        public Combatant Actor;
        public uint targetid;
        public string targetname;
        public Combatant Target;
        /// <summary>
        /// Held as a short, so the damage is limited to the range -32768 to 32767.
        /// </summary>
        public short damage;
    }

    /// <summary>The last action a combatant started.</summary>
    public class OutgoingAbility
    {
        public uint ActorID;
        public uint TargetID;
        public int SkillID;
        public int sequenceid;
    }

    /// <summary>The primary player's stats.</summary>
    public class Player
    {
        /// <summary>
        /// Stats of one player only, the primary player, unlike the per-combatant values in
        /// Combatant.
        /// </summary>
        public int JobID;
        public int Str;
        public int Dex;
        public int Vit;
        public int Intel;
        public int Mnd;
        public int Pie;
        public int Attack;
        public int Accuracy;
        public int Crit;
        public int AttackMagicPotency;
        public int HealMagicPotency;
        public int Det;
        public int SkillSpeed;
        public int SpellSpeed;
        public int WeaponDmg;
    }
}
