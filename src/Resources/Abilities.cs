/*
 * Builds and serves a lookup of combat abilities and their buffs from XML files embedded in the
 * plugin assembly. The data is per game patch. Initialize picks a target patch from a start date
 * and loads every patch file up to it in version order, so that later files replace earlier
 * entries. It then fills three indexes: by localized name, by skill id, and by buff id. A per-job
 * damage type table is also filled. The query methods read only these indexes and return null or a
 * default until Initialize has filled them. Initialize must therefore run before any lookup, and
 * it can run again to rebuild everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;

using FFXIV_ACT_Plugin.Parse;

namespace FFXIV_ACT_Plugin.Resources
{
    /// <summary>
    /// Process-wide singleton reached through Instance; the private constructor leaves all indexes
    /// empty until Initialize runs.
    /// </summary>
    public class Abilities
    {
        /// <summary>
        /// Plugin used only for logging load problems; set on each Initialize call.
        /// </summary>
        FFXIV_ACT_Plugin _plugin;
        /// <summary>
        /// Guards the first creation of _instance so two threads cannot each build a separate
        /// instance.
        /// </summary>
        private static object _instanceLock = new object();

        /// <summary>
        /// One ability as read from the XML, with optional parts (absorb, damage, heal, enmity,
        /// powerheal) left null when the element is absent. buffs and overrides are never null,
        /// only possibly empty.
        /// </summary>
        public class Ability
        {
            /// <summary>
            /// Skill id parsed from a hexadecimal attribute, or 0 when the XML gives none; only
            /// abilities with an id above 0 are indexed by id.
            /// </summary>
            public int id;
            /// <summary>
            /// Parent job's id, parsed from hexadecimal, or 0 when the ability's parent is not a
            /// job element with an id.
            /// </summary>
            public int jobid;
            /// <summary>
            /// Lowercased name of the parent job element, or empty; the value "ignore" is what
            /// IsIgnoreAbilityByBuffID looks for.
            /// </summary>
            public string jobname;
            public bool dispel;
            public bool isfastability;
            public Absorb absorb;
            public Damage damage;
            public Heal heal;
            public IList<Buff> buffs;
            public Enmity enmity;
            public PowerHeal powerheal;
            public IList<Override> overrides;
            /// <summary>
            /// Localized name used as the key in _Abilities. It starts as the lowercased XML name
            /// and is replaced by SkillList's name when id is above 0.
            /// </summary>
            public string name;
            /// <summary>
            /// Lowercased XML name kept unchanged, so English names in limitto lists can be matched
            /// after name has been localized.
            /// </summary>
            public string englishname;
        }
        private static Abilities _instance;
        /// <summary>
        /// One patch: its version number orders the load sequence and AbilityXmlFile names the
        /// embedded resource to read.
        /// </summary>
        private class PatchData
        {
            public double version;
            public string AbilityXmlFile;
        }
        /// <summary>
        /// Patch table keyed by the date the patch starts; filled once, because repeating the Add
        /// calls on a second Initialize would throw on duplicate keys.
        /// </summary>
        private Dictionary<DateTime, PatchData> _PatchNumbers = new Dictionary<DateTime, PatchData>();

        private Abilities()
        {
        }

        /// <summary>
        /// Double-checked creation: the outer null test avoids locking on every access, and the
        /// inner test stops a second thread that waited on the lock from replacing the instance.
        /// </summary>
        public static Abilities Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new Abilities();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Localized ability name to ability, after all loaded patches have been merged.
        /// </summary>
        SortedDictionary<string, Ability> _Abilities;
        /// <summary>
        /// Skill id to ability, only for abilities with id above 0.
        /// </summary>
        SortedDictionary<int, Ability> _SkillAbilities;
        /// <summary>
        /// Buff id to the buff and the first ability (in _Abilities key order) that grants it;
        /// rebuilt near the end of Initialize.
        /// </summary>
        SortedDictionary<int, Tuple<Buff, Ability>> _BuffAbilities;
        /// <summary>
        /// Job id to default damage type, used by GetDamageTypeForSkill when a skill declares none.
        /// </summary>
        SortedDictionary<int, DamageType> _JobDamageTypes = new SortedDictionary<int, DamageType>();

        /// <summary>
        /// Fixed skill ids; c_SkillIDAttack and c_SkillIDShot are the ids IsAutoattackAbility
        /// treats as auto-attacks.
        /// </summary>
        public const int c_SkillIDTeleport = 5;
        public const int c_SkillIDAttack = 7;
        public const int c_SkillIDShot = 8;
        public const int c_SkillIDAFester = 181;
        public const int c_SkillIDAdloquium = 185;
        public const int c_SkillIDSuccor = 186;
        public const int c_SkillIDAspectedBenefic = 3595;
        public const int c_SkillIDAspectedHelios = 3601;
        public const int c_SkillIDStraightShot = 98;
        public const int c_SkillIDBootshine = 53;
        public const int c_SkillIDJump = 92;
        public const int c_SkillIDSpineshatterDive = 95;
        public const int c_SkillIDSpiritsWithin = 29;
        public const int c_SkillIDContagion = 795;
        public const int c_SkillIDChaosThrust = 88;

        public const int c_SkillIDCleanShot = 2873;
        public const int c_SkillIDRicochet = 2890;
        public const int c_SkillIDDeathBlossom = 2254;

        public const int c_BuffIDDefiance = 91;
        public const int c_BuffIDUnchained = 92;
        public const int c_BuffIDStoneskin = 151;
        public const int c_BuffIDDivineVeil1 = 726;
        public const int c_BuffIDDivineVeil2 = 727;
        public const int c_BuffIDNocturnalField = 837;
        public const int c_BuffIDSprint = 50;
        public const int c_BuffIDProtect = 146;
        public const int c_BuffIDShell = 147;
        public const int c_BuffIDBloodForBlood = 117;
        public const int c_BuffIDClericStance = 145;
        public const int c_BuffIDFoeRequiem = 140;
        public const int c_BuffIDPoison = 18;
        public const int c_BuffIDBattleVoice = 141;
        public const int c_BuffIDMantra = 102;
        public const int c_BuffIDShadowFlare = 190;
        public const int c_BuffIDFlamingArrow = 249;
        public const int c_BuffIDSaltedEarth = 749;
        public const int c_BuffIDWildfire = 861;

        public const int c_BuffIDInternalRelease = 100;
        public const int c_BuffIDKassatsu = 497;

        public const int c_BuffIDCleanerShot = 857;

        public const int c_BuffIDAsylum = 739;
        public const int c_BuffIDScourge = 741;

        public const int c_BuffIDStoneskinPhysical = 152;
        public const int c_BuffIDStoneskinMagical = 153;

        private string c_skillname_autoattack = "autoattack";
        /// <summary>
        /// Stays empty until Initialize gets past the patch loading, so IsAutoattackAbility's name
        /// check against it matches only an empty skill name before then.
        /// </summary>
        public string AutoAttackSkillName = "";

        /// <summary>
        /// Rebuilds every index for a language and a log start date. Dictionaries are replaced
        /// first, so a rerun starts from empty. If anything throws, the catch only logs it, leaving
        /// whatever was filled so far. _BuffAbilities and AutoAttackSkillName then keep their
        /// previous values, or null and empty on a first run.
        /// </summary>
        public void Initialize(FFXIV_ACT_Plugin plugin, int LanguageID, DateTime startDate)
        {
            _Abilities = new SortedDictionary<string, Ability>();
            _SkillAbilities = new SortedDictionary<int, Ability>();
            _JobDamageTypes = new SortedDictionary<int, DamageType>();
            // Must be set before the early return at 165, which logs through it.
            _plugin = plugin;

            Stream oStream = null;
            XDocument oXmlDocSource = new XDocument();

            // Only populated on the first call; the instance keeps the table across later
            // Initialize calls.
            if (_PatchNumbers.Count == 0)
            {
                _PatchNumbers.Add(new DateTime(635227488000000000), new PatchData() { version = 2.0, AbilityXmlFile = "abilities_200.xml" });
                _PatchNumbers.Add(new DateTime(635258592000000000), new PatchData() { version = 2.1, AbilityXmlFile = "abilities_210.xml" });
                _PatchNumbers.Add(new DateTime(635313888000000000), new PatchData() { version = 2.15, AbilityXmlFile = "abilities_215.xml" });
                _PatchNumbers.Add(new DateTime(635338944000000000), new PatchData() { version = 2.2, AbilityXmlFile = "abilities_220.xml" });
                _PatchNumbers.Add(new DateTime(635375232000000000), new PatchData() { version = 2.25, AbilityXmlFile = "abilities_225.xml" });
                _PatchNumbers.Add(new DateTime(635500512000000000), new PatchData() { version = 2.3, AbilityXmlFile = "abilities_230.xml" });
                _PatchNumbers.Add(new DateTime(635536800000000000), new PatchData() { version = 2.4, AbilityXmlFile = "abilities_240.xml" });
                _PatchNumbers.Add(new DateTime(635573088000000000), new PatchData() { version = 2.45, AbilityXmlFile = "abilities_245.xml" });
                _PatchNumbers.Add(new DateTime(635702688000000000), new PatchData() { version = 2.5, AbilityXmlFile = "abilities_250.xml" });
                _PatchNumbers.Add(new DateTime(635718240000000000), new PatchData() { version = 3.0, AbilityXmlFile = "abilities_300.xml" });
                _PatchNumbers.Add(new DateTime(635730336000000000), new PatchData() { version = 3.01, AbilityXmlFile = "abilities_301.xml" });
                _PatchNumbers.Add(new DateTime(635827104000000000), new PatchData() { version = 3.05, AbilityXmlFile = "abilities_305.xml" });
                _PatchNumbers.Add(new DateTime(635917824000000000), new PatchData() { version = 3.10, AbilityXmlFile = "abilities_310.xml" });
                _PatchNumbers.Add(new DateTime(636008544000000000), new PatchData() { version = 3.20, AbilityXmlFile = "abilities_320.xml" });
                _PatchNumbers.Add(new DateTime(636105312000000000), new PatchData() { version = 3.30, AbilityXmlFile = "abilities_330.xml" });
                _PatchNumbers.Add(new DateTime(636202080000000000), new PatchData() { version = 3.40, AbilityXmlFile = "abilities_340.xml" });
                _PatchNumbers.Add(new DateTime(637134336000000000), new PatchData() { version = 3.50, AbilityXmlFile = "abilities_350.xml" });
            }

            // Picks the patch whose start date lies after startDate: with keys sorted newest first
            // and filtered to later dates, the latest such entry is taken, not the earliest one
            // after startDate. If startDate is at or past every key, the newest patch is taken.
            PatchData patchData = _PatchNumbers.OrderByDescending(x => x.Key).Where(x => x.Key > startDate).DefaultIfEmpty(_PatchNumbers.OrderByDescending(x => x.Key).First()).First().Value;

            // Without the assembly no resource can be opened, so the method logs and returns with
            // the indexes empty rather than null.
            Assembly asm = typeof(FFXIV_ACT_Plugin).Module.Assembly;
            if (asm == null)
            {
                _plugin.LogProblematicCombatLog("WARNING: Cannot find Module Assembly to load abilities.xml.  Combat Log Parsing quality will be poor.");
                return;
            }

            try
            {
                // Loads every patch up to and including the target, oldest version first, so newer
                // files override. Example: target 2.2 loads 2.0, 2.1, 2.15 and 2.2 in that order.
                // Comparison is numeric on the double, so 3.01 sorts before 3.05.
                foreach (PatchData p in _PatchNumbers.Where(x => x.Value.version <= patchData.version).OrderBy(x => x.Value.version).Select(x => x.Value))
                {
                    // Embedded resource name is the assembly name plus ".Resources." plus the file
                    // name; a missing resource is logged and skipped, and loading continues with
                    // the next patch.
                    oStream = asm.GetManifestResourceStream(asm.GetName().Name + ".Resources." + p.AbilityXmlFile);
                    if (oStream == null)
                    {
                        _plugin.LogProblematicCombatLog("WARNING: Cannot load [" + asm.GetName().Name + ".Resources." + p.AbilityXmlFile + "].  Combat Log Parsing quality will be poor.");
                        continue;
                    }
                    oXmlDocSource = XDocument.Load(oStream);

                    //Get job damage types
                    foreach (XElement job in oXmlDocSource.Element("AbilityList").Elements("job"))
                    {
                        // Job ids are hexadecimal, e.g. "1A" gives 26. Unlike abilities, the first
                        // file that defines a job's damage type keeps it, and later files cannot
                        // change it.
                        if (job.Attribute("id") != null && job.Attribute("damagetype") != null && !_JobDamageTypes.ContainsKey(Convert.ToInt32(job.Attribute("id").Value, 16)))
                        {
                            // Parsed case-insensitively, so "magic" yields DamageType.Magic; a
                            // name outside the enum throws and ends loading via the catch below.
                            _JobDamageTypes.Add(Convert.ToInt32(job.Attribute("id").Value, 16), (DamageType)Enum.Parse(typeof(DamageType), job.Attribute("damagetype").Value, true));
                        }
                    }

                    // Only ability elements nested inside job elements are read. Two abilities
                    // with the same lowercased name in one file make the dictionary build throw,
                    // which the catch below logs.
                    foreach (KeyValuePair<string, Ability> kvp in GetAbilityListFromXml(oXmlDocSource.Element("AbilityList").Elements("job").SelectMany(x => x.Elements("ability"))))
                    {
                        if (kvp.Value.id > 0)
                        {
                            // Replaces the XML name with the localized skill name, which becomes
                            // the _Abilities key; abilities with id 0 keep their lowercased XML
                            // name.
                            kvp.Value.name = SkillList.Instance.GetSkillNameByID(kvp.Value.id);
                        }
                        foreach (Buff buff in kvp.Value.buffs)
                        {
                            // As with abilities, only buffs with a real id get a localized name.
                            if (buff.id > 0)
                            {
                                buff.name = BuffList.Instance.GetBuffNameByID(buff.id);
                            }
                        }

                        // A later patch's ability with the same localized name replaces the
                        // earlier one outright, with no field-by-field merge.
                        if (_Abilities.ContainsKey(kvp.Value.name))
                        {
                            _Abilities[kvp.Value.name] = kvp.Value;
                        }
                        else
                        {
                            _Abilities.Add(kvp.Value.name, kvp.Value);
                        }

                        //Build list of skill ID based abilities
                        if (kvp.Value.id > 0)
                        {
                            // Same last-wins rule by id; an ability renamed between patches can
                            // leave its old name in _Abilities while the id entry points to the
                            // newer object.
                            if (_SkillAbilities.ContainsKey(kvp.Value.id))
                            {
                                _SkillAbilities[kvp.Value.id] = kvp.Value;
                            }
                            else
                            {
                                _SkillAbilities.Add(kvp.Value.id, kvp.Value);
                            }
                        }
                    }

                    // Closed only after a file is fully processed.
                    if (oStream != null) oStream.Close();
                }

                //translate all english abilities in "limitto" fields for eu/kr
                if (LanguageID == 2 || LanguageID == 3 || LanguageID == 4)
                {
                    // Gathers every effect that has a limitto list across id-indexed abilities.
                    // The effect objects are the same ones held by the buffs in _Abilities and
                    // _BuffAbilities, so editing them here changes every index. ToList fixes the
                    // set before editing.
                    foreach (Effect effect in _SkillAbilities.SelectMany(x => x.Value.buffs.SelectMany(y => y.effects.Where(z => z.limitto.Count > 0))).ToList())
                    {
                        for (int i = 0; i < effect.limitto.Count; i++)
                        {
                            // limitto holds lowercased English names; each is swapped for the
                            // matching ability's localized name. An untranslatable entry is logged
                            // and left in English, so it will not match localized names later.
                            Ability english = GetAbilityByEnglishName(effect.limitto[i]);
                            if (english != null)
                                effect.limitto[i] = english.name;
                            else
                                _plugin.LogProblematicCombatLog("Unable to translate ability [" + effect.limitto[i] + "].");
                        }
                    }
                }

                //build buff list
                _BuffAbilities = new SortedDictionary<int, Tuple<Buff, Ability>>();
                // Pairs every buff with the ability that lists it; the first pair in _Abilities'
                // sorted key order keeps a buff id. All buffs without an id share key 0.
                foreach (var tp in _Abilities.SelectMany(x => x.Value.buffs.Select(y => new { Ability = x.Value, Buff = y })))
                {
                    if (!_BuffAbilities.ContainsKey(tp.Buff.id))
                    {
                        _BuffAbilities.Add(tp.Buff.id, new Tuple<Buff, Ability>(tp.Buff, tp.Ability));
                    }
                }

                //set autoattack language
                if (LanguageID == 4)    //jp
                {
                    AutoAttackSkillName = "オートアタック";
                }
                else
                {
                    AutoAttackSkillName = c_skillname_autoattack;
                }

            }
            catch (Exception ex)
            {
                // Any parse or lookup failure ends loading here; the indexes keep whatever was
                // added before the failure.
                _plugin.LogProblematicCombatLog("ERROR: Cannot process abilities.xml.  Combat Log Parsing quality will be poor." + ex.ToString());
            }
        }

        /// <summary>
        /// Turns ability elements into Ability objects keyed by lowercased name. Ids, job ids and
        /// zone ids are hexadecimal. Potency and effect amounts are decimals parsed with the
        /// invariant culture, so "1.5" reads the same in every locale. Enum attributes are parsed
        /// case-insensitively. Missing optional attributes default to 0, false, empty or null. A
        /// missing enmitytype defaults to Increase, and a proc needs both trigger and type
        /// attributes or the parse throws.
        /// </summary>
        private SortedDictionary<string, Ability> GetAbilityListFromXml(IEnumerable<XElement> lstElements)
        {
            SortedDictionary<string, Ability> lstAbilities = new SortedDictionary<string, Ability>(lstElements.Select(x => new Ability()
            {
                id = x.Attribute("id") != null ? Convert.ToInt32(x.Attribute("id").Value, 16) : 0,
                englishname = x.Attribute("name").Value.ToLower(),
                name = x.Attribute("name").Value.ToLower(),
                jobname = (x.Parent != null && x.Parent.Name == "job" && x.Parent.Attribute("name") != null ? x.Parent.Attribute("name").Value.ToLower() : ""),
                jobid = (x.Parent != null && x.Parent.Name == "job" && x.Parent.Attribute("id") != null ? Convert.ToInt32(x.Parent.Attribute("id").Value, 16) : 0),
                dispel = (x.Element("dispel") != null),
                isfastability = (x.Attribute("isfastability") != null ? Boolean.Parse(x.Attribute("isfastability").Value) : false),
                absorb = (x.Element("absorb") != null ? new Absorb()
                {
                    percent = x.Element("absorb").Attribute("percent") != null ? Int32.Parse(x.Element("absorb").Attribute("percent").Value) : 0,
                } : null),
                damage = (x.Element("damage") != null ? new Damage()
                {
                    potency = x.Element("damage").Attribute("potency") != null ? Decimal.Parse(x.Element("damage").Attribute("potency").Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
                    combopotency = x.Element("damage").Attribute("combopotency") != null ? Int32.Parse(x.Element("damage").Attribute("combopotency").Value) : 0,
                    multipletarget = x.Element("damage").Attribute("multipletarget") != null ? Boolean.Parse(x.Element("damage").Attribute("multipletarget").Value) : false,
                    damagetype = (DamageType)(x.Element("damage").Attribute("damagetype") != null ? Enum.Parse(typeof(DamageType), x.Element("damage").Attribute("damagetype").Value, true) : 0),
                    elementtype = (ElementType)(x.Element("damage").Attribute("elementtype") != null ? Enum.Parse(typeof(ElementType), x.Element("damage").Attribute("elementtype").Value, true) : 0),
                } : null),
                heal = (x.Element("heal") != null ? new Heal()
                {
                    potency = x.Element("heal").Attribute("potency") != null ? Int32.Parse(x.Element("heal").Attribute("potency").Value) : 0,
                    targettype = (TargetType)(x.Element("heal").Attribute("target") != null ? Enum.Parse(typeof(TargetType), x.Element("heal").Attribute("target").Value, true) : 0),
                    multipletarget = x.Element("heal").Attribute("multipletarget") != null ? Boolean.Parse(x.Element("heal").Attribute("multipletarget").Value) : false,
                } : null),
                enmity = (x.Element("enmity") != null ? new Enmity()
                {
                    enmitytype = (EnmityType)(x.Element("enmity").Attribute("enmitytype") != null ? Enum.Parse(typeof(EnmityType), x.Element("enmity").Attribute("enmitytype").Value, true) : (int)EnmityType.Increase),
                    multipletarget = x.Element("enmity").Attribute("multipletarget") != null ? Boolean.Parse(x.Element("enmity").Attribute("multipletarget").Value) : false,
                } : null),
                powerheal = (x.Element("powerheal") != null ? new PowerHeal()
                {
                    potency = x.Element("powerheal").Attribute("potency") != null ? Int32.Parse(x.Element("powerheal").Attribute("potency").Value) : 0,
                    targettype = (TargetType)(x.Element("powerheal").Attribute("target") != null ? Enum.Parse(typeof(TargetType), x.Element("powerheal").Attribute("target").Value, true) : 0),
                    multipletarget = x.Element("powerheal").Attribute("multipletarget") != null ? Boolean.Parse(x.Element("powerheal").Attribute("multipletarget").Value) : false,
                } : null),
                buffs = (x.Elements("buff") == null ? new List<Buff>() : x.Elements("buff").Select(b => new Buff()
                {
                    id = b.Attribute("id") != null ? Convert.ToInt32(b.Attribute("id").Value, 16) : 0,
                    name = (b.Attribute("name") != null ? b.Attribute("name").Value.ToLower() : ""),
                    duration = (b.Attribute("duration") != null ? Int32.Parse(b.Attribute("duration").Value) : 0),
                    damageshield = (b.Attribute("damageshield") != null ? Boolean.Parse(b.Attribute("damageshield").Value) : false),
                    targettype = (TargetType)(b.Attribute("target") != null ? Enum.Parse(typeof(TargetType), b.Attribute("target").Value, true) : 0),
                    effects = (b.Elements("effect").Count() == 0 ? new List<Effect>() : b.Elements("effect").Select(y => new Effect()
                        {
                            type = (EffectType)(y.Attribute("type") != null ? Enum.Parse(typeof(EffectType), y.Attribute("type").Value, true) : 0),
                            amount = (y.Attribute("amount") != null ? Decimal.Parse(y.Attribute("amount").Value, System.Globalization.CultureInfo.InvariantCulture) : 0),
                            isstacked = (y.Attribute("isstacked") != null ? Boolean.Parse(y.Attribute("isstacked").Value) : false),
                            limitto = (y.Attribute("limitto") == null ? new List<string>() : y.Attribute("limitto").Value.ToLower().Split(',').ToList()),
                            limitto_damagetype = (DamageType)(y.Attribute("limitto_damagetype") != null ? Enum.Parse(typeof(DamageType), y.Attribute("limitto_damagetype").Value, true) : 0),
                            limitto_zoneid = (y.Attribute("limitto_zoneid") != null ? Convert.ToInt32(y.Attribute("limitto_zoneid").Value, 16) : 0),
                        }).ToList()),
                    overwrites = (b.Attribute("overwrites") == null ? new List<string>() : b.Attribute("overwrites").Value.ToLower().Split(',').ToList()),
                    proc = (b.Element("proc") != null ? new Proc()
                    {
                        triggertype = (TriggerType)Enum.Parse(typeof(TriggerType), b.Element("proc").Attribute("trigger").Value, true),
                        duration = (b.Element("proc").Attribute("duration") != null ? Int32.Parse(b.Element("proc").Attribute("duration").Value) : 0),
                        percent = (b.Element("proc").Attribute("percent") != null ? Int32.Parse(b.Element("proc").Attribute("percent").Value) : 0),
                        potency = (b.Element("proc").Attribute("potency") != null ? Int32.Parse(b.Element("proc").Attribute("potency").Value) : 0),
                        proctype = (ProcType)Enum.Parse(typeof(ProcType), b.Element("proc").Attribute("type").Value, true),
                        isgroundaoe = (b.Element("proc").Attribute("isgroundaoe") != null ? Boolean.Parse(b.Element("proc").Attribute("isgroundaoe").Value) : false),
                        damagetype = (DamageType)(b.Element("proc").Attribute("damagetype") != null ? Enum.Parse(typeof(DamageType), b.Element("proc").Attribute("damagetype").Value, true) : 0),
                        elementtype = (ElementType)(b.Element("proc").Attribute("elementtype") != null ? Enum.Parse(typeof(ElementType), b.Element("proc").Attribute("elementtype").Value, true) : 0),
                    } : null)
                }).ToList()),
                overrides = (x.Element("override") == null ? new List<Override>() : x.Elements("override").Select(o => new Override()
                    {
                        mobname = o.Attribute("mobname") != null ? o.Attribute("mobname").Value.ToLower() : "",
                        multipletarget = o.Attribute("multipletarget") != null ? Boolean.Parse(o.Attribute("multipletarget").Value) : false
                    }).ToList())
            }).ToDictionary(x => x.name, x => x));
            // Keys are the lowercased XML names; Initialize rewrites each ability's name
            // afterwards but reads only the values.
            return lstAbilities;

        }

        /// <summary>
        /// Exact match on the stored key, which is the localized name for abilities with an id and
        /// the lowercased XML name otherwise.
        /// </summary>
        public Ability GetAbilityByName(string name)
        {
            if (_Abilities == null) return null;    //if ability list is not built, just return
            Ability ability = null;
            if (_Abilities.TryGetValue(name, out ability))
                return ability;
            return null;
        }

        /// <summary>
        /// Returns null both before Initialize and for ids not loaded, including every ability
        /// whose XML had no id.
        /// </summary>
        public Ability GetAbilityByID(int ID)
        {
            if (_SkillAbilities == null) return null;    //if ability list is not built, just return
            Ability ability = null;
            if (_SkillAbilities.TryGetValue(ID, out ability))
                return ability;
            return null;
        }
        /// <summary>
        /// Returns the buff object held in _BuffAbilities, not a copy, so changes to it affect
        /// every index.
        /// </summary>
        public Buff GetBuffById(int Id)
        {
            if (_BuffAbilities == null) return null;
            if (_BuffAbilities.ContainsKey(Id))
            {
                return _BuffAbilities[Id].Item1;
            }
            return null;
        }
        /// <summary>
        /// Returns the ability that claimed this buff id first, which can differ from other
        /// abilities listing the same buff.
        /// </summary>
        public Ability GetAbilityByBuffId(int Id)
        {
            if (_BuffAbilities == null) return null;
            if (_BuffAbilities.ContainsKey(Id))
            {
                return _BuffAbilities[Id].Item2;
            }
            return null;
        }
        /// <summary>
        /// Linear scan in _Abilities key order; returns the first ability having a buff with this
        /// exact name and target Self, ignoring buffs aimed at others.
        /// </summary>
        public Ability GetAbilityBySelfBuffName(string name)
        {
            if (_Abilities == null) return null;
            return _Abilities.Where(x => x.Value.buffs.Any(y => (y.targettype == TargetType.Self && y.name == name))).Select(x => x.Value).FirstOrDefault();
        }
        /// <summary>
        /// Like GetAbilityBySelfBuffName but any target type matches; buff names are localized for
        /// ids above 0, so the name must be given in that form.
        /// </summary>
        public Ability GetAbilityByBuffName(string name)
        {
            if (_Abilities == null) return null;    //if ability list is not built, just return
            return _Abilities.Where(x => x.Value.buffs.Any(y => (y.name == name))).Select(x => x.Value).FirstOrDefault();
        }

        /// <summary>
        /// Searches only id-indexed abilities by their lowercased English name and needs Initialize
        /// to have run, because _SkillAbilities is read without a null test. For "bane (*)" with no
        /// exact match it retries with "bane". The retry uses SingleOrDefault, so two abilities
        /// sharing that name make it throw.
        /// </summary>
        public Ability GetAbilityByEnglishName(string englishName)
        {
            Ability ability = _SkillAbilities.Where(x => x.Value.englishname == englishName).Select(x => x.Value).FirstOrDefault();
            if (ability == null && englishName.EndsWith(" (*)"))
            {
                //oh no, this might be a non pet related version of an ability, since globals are labelled as pet based!
                ability = _SkillAbilities.Where(x => x.Value.englishname == englishName.Substring(0, englishName.IndexOf(" (*)"))).Select(x => x.Value).SingleOrDefault();
            }
            return ability;
        }
        /// <summary>
        /// Returns a new list on each call, so a caller changing it does not affect other callers.
        /// </summary>
        public IList<int> GetIgnoreDefianceSkillIDs()
        {
            //Features that use defiance as a mechanic
            return new List<int>() { 49, 51 };
        }
        /// <summary>
        /// Checks run in order: the Attack and Shot ids are always auto-attacks. The listed ids are
        /// never auto-attacks, even when their name matches. Otherwise the name is compared to the
        /// localized Attack and Shot names and to AutoAttackSkillName. Example: id 3044 named like
        /// the auto-attack returns false.
        /// </summary>
        public bool IsAutoattackAbility(int SkillID, string skillname)
        {
            if (SkillID == c_SkillIDAttack || SkillID == c_SkillIDShot) 
                return true;
            
            if (new List<int>() {
                3044, //brd-song
                3045, //brd-song
                3047, //brd-song
                3038  //brd-song general
            }.Contains(SkillID))
                return false;
            
            if (skillname == SkillList.Instance.GetSkillNameByID(c_SkillIDAttack)) return true;
            if (skillname == SkillList.Instance.GetSkillNameByID(c_SkillIDShot)) return true;
            if (skillname == AutoAttackSkillName) return true;
            return false;
        }
        /// <summary>
        /// Counts only abilities with an id above 0, so a buff listed solely under an id-less
        /// ability returns false; throws if called before Initialize, since _Abilities is then
        /// null.
        /// </summary>
        public bool IsBuffFromAbility(int BuffID)
        {
            return _Abilities.Any(x => (x.Value.id > 0 && x.Value.buffs.Any(y => y.id == BuffID)));
        }
        /// <summary>
        /// True when any ability under a job element named "ignore" lists this buff id; like
        /// IsBuffFromAbility, needs Initialize to have run.
        /// </summary>
        public bool IsIgnoreAbilityByBuffID(int BuffID)
        {
           return _Abilities.Any(x => (x.Value.jobname == "ignore" && x.Value.buffs.Any(y => y.id == BuffID)));
        }
        /// <summary>
        /// Resolution order: no skill or no damage part gives Unknown. With no player the skill's
        /// own type is returned even when Unknown. A declared skill type wins over the job default.
        /// Otherwise the player's job entry is used, if any. Example: skill type Unknown, and
        /// player.jobid found in _JobDamageTypes, returns that job's type.
        /// </summary>
        public DamageType GetDamageTypeForSkill(Ability skill, Combatant player)
        {
            if (skill == null || skill.damage == null) return DamageType.Unknown;
            if (player == null) return skill.damage.damagetype;
            if (skill.damage.damagetype != DamageType.Unknown) return skill.damage.damagetype;
            if (_JobDamageTypes.ContainsKey(player.jobid)) return _JobDamageTypes[player.jobid];
            return DamageType.Unknown;
        }

        /// <summary>
        /// Percentage read from the absorb element, 0 when the attribute is absent.
        /// </summary>
        public class Absorb
        {
            public int percent;
        }
        public class Damage
        {
            /// <summary>
            /// Decimal so fractional potencies from the XML survive.
            /// </summary>
            public decimal potency;
            public int combopotency;
            public bool multipletarget;
            public DamageType damagetype;
            public ElementType elementtype;
        }
        public class Heal
        {
            public int potency;
            public TargetType targettype;
            public bool multipletarget;
        }
        /// <summary>
        /// Secondary effect of a buff; its trigger and type come from required attributes of the
        /// proc element.
        /// </summary>
        public class Proc
        {
            public TriggerType triggertype;
            public ProcType proctype;
            public int potency;
            public int duration;
            public int percent;
            public bool isgroundaoe;
            public DamageType damagetype;
            public ElementType elementtype;
        }
        /// <summary>
        /// One modifier of a buff; limitto, limitto_damagetype and limitto_zoneid narrow where it
        /// applies, with empty or 0 meaning no narrowing.
        /// </summary>
        public class Effect
        {
            public EffectType type;
            public decimal amount;
            public bool isstacked;
            /// <summary>
            /// Lowercased names split on commas without trimming, translated in place to localized
            /// names for LanguageID 2, 3 and 4.
            /// </summary>
            public IList<string> limitto;
            public DamageType limitto_damagetype;
            /// <summary>
            /// Parsed from hexadecimal like the other ids.
            /// </summary>
            public int limitto_zoneid;
        }
        public class Buff
        {
            public int id;
            public string name;
            public int duration;
            public bool damageshield;
            public TargetType targettype;
            public Proc proc;
            /// <summary>
            /// Lowercased names split on commas without trimming, as with Effect.limitto, but never
            /// translated.
            /// </summary>
            public IList<string> overwrites;
            public IList<Effect> effects;
        }
        public class Enmity
        {
            public EnmityType enmitytype;
            public bool multipletarget;
        }
        public class PowerHeal
        {
            public int potency;
            public bool multipletarget;
            public TargetType targettype;
        }
        /// <summary>
        /// Per-mob setting; mobname is lowercased and defaults to empty when absent.
        /// </summary>
        public class Override
        {
            public string mobname;
            public bool multipletarget;
        }




        /// <summary>
        /// Unknown is 0 and is the default when an XML attribute is absent. Magic is pinned to 5,
        /// so no member has value 4; Darkness, Physical and LimitBreak follow as 6, 7 and 8.
        /// </summary>
        public enum DamageType
        {
            Unknown,
            Slashing,
            Piercing,
            Blunt,
            Magic = 5,
            Darkness,
            Physical,
            LimitBreak,
        }
        /// <summary>
        /// None (0) is used when an effect has no type attribute.
        /// </summary>
        public enum EffectType
        {
            None,
            DamageMultiplier,
            DamageReceiveMultiplier,
            ResistanceMultiplier,
            HealCastMultiplier,
            HealReceiveMultiplier,
            AddPotency,
            ReplacePotency,
            EchoBuff,
            CritMultiplier
        }
        public enum ElementType
        {
            Unknown,
            Fire,
            Ice,
            Air,
            Earth,
            Lightning,
            Water,
            Unaspected,
        }
        /// <summary>
        /// Declared order fixes None = 0, Increase = 1, Reduce = 2; an enmity element without
        /// enmitytype gets Increase, not None.
        /// </summary>
        public enum EnmityType
        {
            None,
            Increase,
            Reduce
        }
        public enum ProcType
        {
            None,
            Damage,
            Heal,
            Absorb,
            Reflect
        }
        /// <summary>
        /// All is 0, so a heal, powerheal or buff without a target attribute counts as targeting
        /// All.
        /// </summary>
        public enum TargetType
        {
            All,
            Self,
            Other
        }
        /// <summary>
        /// Parsed from the proc element's required trigger attribute, case-insensitively.
        /// </summary>
        public enum TriggerType
        {
            None,
            DoT,
            HoT,
            DamageDealt,
            DamageReceived,
            GroundAoe,
            HealCast
        }

    }
}
