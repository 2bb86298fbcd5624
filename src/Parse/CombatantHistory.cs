/*
 * Keeps a registry of combatants and turns logged damage and heals into values that train each
 * actor's crit rate and base potency. Combatants read from memory are stored by nonzero id, and
 * combatants seen only by name in log lines are stored by name. Buff history from the settings is
 * used to take crits and buff effects back out of each hit. Initialize must run before the other
 * methods, because it sets the settings read by the buff checks, the parse filter and name fixing.
 * CheckParseFilter decides which entries to keep, using the live or imported player and the party
 * lists set through SetCurrentPartyList.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Parse;
using FFXIV_ACT_Plugin.Resources;
using static FFXIV_ACT_Plugin.Resources.Abilities;

namespace FFXIV_ACT_Plugin.Parse
{
    public class CombatantHistory : SubsystemBase
    {

        /// <summary>
        /// The live session's player. The Import fields below hold the same data for imported logs,
        /// and the bImport flag of the getters and setters chooses between the two.
        /// </summary>
        private uint CurrentPlayerID = 0;
        private string CurrentPlayerName = "";
        private int CurrentPlayerWeaponDamage = 0;
        public int CurrentZoneID = 0;

        /// <summary>
        /// The player of an imported log. CheckParseFilter matches imported entries against this
        /// name, or an owner id equal to this id, instead of the live player.
        /// </summary>
        public uint ImportPlayerID = 0;
        public string ImportPlayerName = "";
        private int ImportPlayerWeaponDamage = 0;
        public int ImportZoneID = 0;

        /// <summary>
        /// Combatants keyed by their nonzero memory id. AddCombatant and RemoveCombatant keep this
        /// map in step with m_MemoryCombatantsByName.
        /// </summary>
        private SortedDictionary<uint, Combatant> m_MemoryCombatants = new SortedDictionary<uint, Combatant>();
        /// <summary>
        /// The same memory combatants grouped by trimmed lowercase name. It holds a list because
        /// several ids can share one name, and GetFullCombatant only gives an answer when the match
        /// is unique.
        /// </summary>
        private SortedDictionary<string, List<Combatant>> m_MemoryCombatantsByName = new SortedDictionary<string, List<Combatant>>();
        /// <summary>
        /// Combatants known only from log text, with id 0, keyed by trimmed lowercase name.
        /// ResetPotencyData clears this map on every call.
        /// </summary>
        private SortedDictionary<string, Combatant> m_LogCombatants = new SortedDictionary<string, Combatant>();

        /// <summary>
        /// Filled per language in Initialize. It stays empty for any LanguageID not handled there,
        /// and nothing in this class reads it beyond the public getters.
        /// </summary>
        private List<string> m_PetNames = new List<string>();
        private List<string> m_NonPetNames = new List<string>();
        /// <summary>
        /// Lowercase names of the party members whose ids were known when SetCurrentPartyList ran,
        /// in the order of PartyIDList. It can therefore be shorter than PartyIDList.
        /// </summary>
        public List<string> PartyList = null;
        public List<uint> PartyIDList = null;
        /// <summary>
        /// How many leading entries of the party lists count as the party itself in Party filter
        /// mode. Alliance mode uses the whole lists.
        /// </summary>
        public int PartyCount = 0;



        /// <summary>
        /// The word a log line uses for the local player. It is set per language in Initialize and
        /// compared against actor and target names in CheckParseFilter and FixCombatantName.
        /// </summary>
        private string m_you = "you";
        public List<string> PetNames
        {
            get
            {
                return m_PetNames;
            }
        }
        public List<string> NonPetNames
        {
            get
            {
                return m_NonPetNames;
            }
        }
        /// <summary>
        /// Falls back to "you" if m_you is ever null.
        /// </summary>
        public string You
        {
            get
            {
                return m_you ?? "you";
            }
        }





        private ParseSettings _settings;
        /// <summary>
        /// The config is cast with "as", so a config that is not ParseSettings leaves _settings
        /// null, and the switch below then throws.
        /// </summary>
        internal override void Initialize(FFXIV_ACT_Plugin plugin, object config)
        {
            _settings = config as ParseSettings;
            // Language ids 1 to 4 each set the pet lists. Any other id leaves m_you and both lists
            // as they were.
            switch (_settings.LanguageID)
            {
                case 0x01:
                    m_you = "you";
                    m_PetNames = new List<string> { "garuda-egi", "titan-egi", "ifrit-egi", "eos", "selene", "emerald carbuncle", "topaz carbuncle", "ruby carbuncle", "rook autoturret", "bishop autoturret" };
                    m_NonPetNames = new List<string> { "garuda", "titan", "ifrit" };
                    break;
                case 0x02:
                    m_you = "vous";
                    m_PetNames = new List<string> { "garuda-egi", "titan-egi", "ifrit-egi", "eos", "selene", "carbuncle émeraude", "carbuncle topaze", "carbuncle rubis", "auto-tourelle tour", "auto-tourelle fou" };
                    m_NonPetNames = new List<string> { "garuda", "titan", "ifrit" };
                    break;
                case 0x03:
                    m_you = "du";
                    m_PetNames = new List<string> { "garuda-egi", "titan-egi", "ifrit-egi", "eos", "selene", "smaragd-karfunkel", "topas-karfunkel", "rubin-karfunkel", "selbstschuss-gyrocopter läufer", "selbstschuss-gyrocopter turm" };
                    m_NonPetNames = new List<string> { "garuda", "titan", "ifrit" };
                    break;
                // This case sets no word for the player, so You keeps its previous value.
                case 0x04:
                    m_PetNames = new List<string> { "ガルーダ・エギ", "タイタン・エギ", "イフリート・エギ", "フェアリー・エオス", "フェアリー・セレネ", "カーバンクル・エメラルド", "カーバンクル・トパーズ", "カーバンクル・ルビー", "オートタレット・ルーク", "オートタレット・ビショップ" };
                    m_NonPetNames = new List<string> { "ガルーダ", "タイタン", "イフリート" };
                    break;
            }

            // Gives CheckParseFilter empty party lists when none were set yet. It does not
            // overwrite lists that SetCurrentPartyList already provided.
            if (PartyList == null || PartyIDList == null)
                this.SetCurrentPartyList(0, new List<uint>());
            base.Initialize(plugin, config);
        }


        /// <summary>
        /// Records a combatant. A nonzero id goes into both memory maps. Id 0 goes into the log map
        /// by name, and a name already there is ignored. A memory combatant that is already stored
        /// is left alone unless its job, level or name changed. In that case the old record is
        /// removed and a fresh one replaces it, so the fresh record starts with no learned crit or
        /// potency data.
        /// </summary>
        public void AddCombatant(uint id, string name, byte jobid, byte level, int max_hp, int max_mp, uint owner_id)
        {
            // Normalizing here makes every stored name and key trimmed and lowercase, and a null
            // name becomes an empty string. Lookups elsewhere must pass names in the same form.
            name = (name ?? "").Trim().ToLower();
            if (id > 0)
            {
                if (m_MemoryCombatants.ContainsKey(id))
                {
                    // Compares the stored record with the incoming values. An exact match returns
                    // early, so repeated memory scans do not reset learned data.
                    if (m_MemoryCombatants[id].jobid != jobid ||
                        m_MemoryCombatants[id].level != level ||
                        m_MemoryCombatants[id].name.ToLower() != name.ToLower())
                    {
                        // Removes only the entry with this id from the old name's list. Other
                        // combatants that share that name are kept.
                        if (m_MemoryCombatantsByName.ContainsKey(m_MemoryCombatants[id].name.ToLower()))
                            m_MemoryCombatantsByName[m_MemoryCombatants[id].name.ToLower()].RemoveAll(x => x.id == id);
                        m_MemoryCombatants.Remove(id);
                    }
                    else
                        return;
                }
            }
            else
            {
                if (m_LogCombatants.ContainsKey(name))
                    return;
            }

            Combatant c = new Combatant();
            c.id = id;
            // An owner id equal to this constant is not stored, so owner_id keeps its default. Any
            // other value, including 0, is copied.
            if (owner_id != 0xE0000000)
                c.owner_id = owner_id;
            c.name = name;

            // Abbreviations are built only for names with exactly one inner space. For example,
            // "ab cd" gives nameabbrev1 "a. cd" and nameabbrev2 "ab c.". GetFullCombatant matches
            // log text against these forms.
            if (c.name.IndexOf(' ') == c.name.LastIndexOf(' ') && c.name.IndexOf(' ') > 0)
            {
                c.nameabbrev1 = c.name.Substring(0, 1) + ". " + c.name.Substring(c.name.IndexOf(' ') + 1);
                c.nameabbrev2 = c.name.Substring(0, c.name.IndexOf(' ') + 1) + c.name.Substring(c.name.IndexOf(' ') + 1, 1) + ".";
            }

            c.jobid = jobid;
            c.level = level;
            c.max_hp = max_hp;
            c.max_mp = max_mp;

            // Stores the new record under the same branch rule used above, so the id-0 path never
            // touches the memory maps.
            if (id > 0)
            {
                m_MemoryCombatants.Add(id, c);
                if (m_MemoryCombatantsByName.ContainsKey(c.name))
                    m_MemoryCombatantsByName[c.name].Add(c);
                else
                    m_MemoryCombatantsByName.Add(c.name, new List<Combatant> { c });
            }
            else
            {
                m_LogCombatants.Add(c.name, c);
            }
        }
        /// <summary>
        /// Removes a memory combatant only when its jobid is 0 or it has a nonzero owner_id. Any
        /// other record stays, together with its learned potency data, until its data changes in
        /// AddCombatant.
        /// </summary>
        public void RemoveCombatant(uint id)
        {
            if (m_MemoryCombatants.ContainsKey(id))
            {
                Combatant c = m_MemoryCombatants[id];
                if (c.jobid == 0 || c.owner_id > 0)
                {
                    m_MemoryCombatants.Remove(id);
                    m_MemoryCombatantsByName[c.name].Remove(c);
                }
            }
        }
        /// <summary>
        /// Looks only in the log-name map. Memory combatants are found through GetCombatant(uint)
        /// or GetFullCombatant.
        /// </summary>
        public Combatant GetCombatant(string name)
        {
            if (m_LogCombatants.ContainsKey(name))
            {
                return m_LogCombatants[name];
            }
            else
            {
                return null;
            }
        }
        public Combatant GetCombatant(uint id)
        {
            if (m_MemoryCombatants.ContainsKey(id))
            {
                return m_MemoryCombatants[id];
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Resolves a log name to a memory combatant. A unique exact match is returned. Several
        /// exact matches give null. With no exact match, the first combatant stored under "the " +
        /// name is returned. If there is none, a name ending in "." or containing ". " is checked
        /// against every combatant's abbreviations, and a result is returned only if exactly one
        /// matches.
        /// </summary>
        public Combatant GetFullCombatant(string name)
        {
            IList<Combatant> results = (m_MemoryCombatantsByName.ContainsKey(name) ? m_MemoryCombatantsByName[name] : new List<Combatant>());
            if (results.Count == 1)
            {
                return results[0];
            }
            else if (results.Count == 0)
            {
                // Checked only when the exact name had no entries. An empty list left under a name
                // by earlier removals also counts as no entries.
                results = (m_MemoryCombatantsByName.ContainsKey("the " + name) ? m_MemoryCombatantsByName["the " + name] : new List<Combatant>());
                if (results.Count > 0)
                    return results[0];

                if (name.EndsWith(".") || name.Contains(". "))
                {
                    results = m_MemoryCombatants.Where(x => x.Value.nameabbrev1 == name || x.Value.nameabbrev2 == name).Select(x => x.Value).ToList();
                    if (results.Count == 1)
                        return results[0];
                }
            }
            return null;
        }
        /// <summary>
        /// Looks for the Cleric Stance buff in the buff history at this timestamp, passing actor.id
        /// as both ids. Returns false for a null actor or any other job.
        /// </summary>
        public bool IsClericStanceUp(Combatant actor, DateTime timestamp)
        {
            bool IsClericStanceUp = false;
            // Only jobs 0x06, 0x18 and 0x1c are checked, for Cleric Stance on themselves.
            if ((actor != null) && ((actor.jobid == 0x06) || (actor.jobid == 0x18) || (actor.jobid == 0x1c)))
            {
                if (_settings.BuffHistory.GetBuffForCombatant(actor.id, actor.id, timestamp, c_BuffIDClericStance).Any())
                    IsClericStanceUp = true;
            }
            return IsClericStanceUp;
        }
        /// <summary>
        /// True only when the actor's job is 0x1e, SkillID is one of the five listed ids, and the
        /// Kassatsu buff is found with actor.id passed as both ids.
        /// </summary>
        public bool IsKassatsuUp(Combatant actor, DateTime timestamp, int SkillID)
        {
            bool IsKassatsuUp = false;
            if ((actor != null) && (actor.jobid == 0x1e) && (new int[] { 0x8da, 0x8db, 0x8dc, 0x8df, 0x8de }.Contains(SkillID)))
            {
                if (_settings.BuffHistory.GetBuffForCombatant(actor.id, actor.id, timestamp, c_BuffIDKassatsu).Any())
                    IsKassatsuUp = true;
            }
            return IsKassatsuUp;
        }
        /// <summary>
        /// Trains crit rate and base potency from one log entry, and stores the per-potency values
        /// on the entry. Entries that are not autoattacks, abilities or heals are skipped. Missing
        /// Actor and Target records are looked up, and created as placeholders with zero job, level
        /// and stats if needed. Nothing more happens when there is no actor or the amount is not
        /// positive.
        /// </summary>
        public void RecalculateCombatantPotency(LogEntry entry)
        {
            if (entry.swingtype != SwingTypeEnum.Autoattack && entry.swingtype != SwingTypeEnum.Ability && entry.swingtype != SwingTypeEnum.Healing)
                return;

            // A nonzero ActorID resolves through the memory map. Otherwise the raw name resolves
            // through the log map, and an empty name leaves Actor null.
            if (entry.Actor == null)
            {
                if (entry.ActorID > 0)
                {
                    // add combatant if we dont already have them
                    if (!m_MemoryCombatants.ContainsKey(entry.ActorID)) AddCombatant(entry.ActorID, entry.actor, 0, 0, 0, 0, 0);
                    entry.Actor = GetCombatant(entry.ActorID);
                }
                else
                {
                    if (!string.IsNullOrEmpty(entry.actor))
                    {
                        // add combatant if we dont already have them
                        if (!m_LogCombatants.ContainsKey(entry.actor)) AddCombatant(0, entry.actor, 0, 0, 0, 0, 0);
                        entry.Actor = GetCombatant(entry.actor);
                    }
                }
            }
            // Resolves Target the same way as Actor. A target that stays null is still passed on,
            // and the buff calculation then uses id 0 for it.
            if (entry.Target == null)
            {
                if (entry.TargetID > 0)
                {
                    // add combatant if we dont already have them
                    if (!m_MemoryCombatants.ContainsKey(entry.TargetID)) AddCombatant(entry.TargetID, entry.target, 0, 0, 0, 0, 0);
                    entry.Target = GetCombatant(entry.TargetID);
                }
                else
                {
                    if (!string.IsNullOrEmpty(entry.target))
                    {
                        // add combatant if we dont already have them
                        if (!m_LogCombatants.ContainsKey(entry.target)) AddCombatant(0, entry.target, 0, 0, 0, 0, 0);
                        entry.Target = GetCombatant(entry.target);
                    }
                }
            }
            // Actor and Target are resolved before this check, so even entries with no positive
            // amount still register their combatants.
            if ((entry.Actor == null) || (entry.amount <= 0))
                return;

            // Autoattacks only sample the crit rate, adjusted for crit-rate buffs at the entry's
            // time.
            if (entry.swingtype == SwingTypeEnum.Autoattack)
            {
                decimal CritRateBuff = _settings.BuffHistory.GetPlayerCritBuffPercent(entry.Timestamp, entry.ActorID);
                entry.Actor.UpdateCriticalRate(entry.IsCritical, false, CritRateBuff);
            }
            // Damage with a positive table potency can add a crit sample and, unless the skill is
            // excluded, a base-potency sample.
            if ((entry.skill != null) && (entry.skill.damage != null) && (entry.skill.damage.potency > 0))
            {
                // Straight Shot and Bootshine are left out of crit sampling, and so are Kassatsu-affected
                // skills, which IsKassatsuUp checks for job 0x1e using the Kassatsu buff.
                if ((entry.SkillID != c_SkillIDStraightShot) && (entry.SkillID != c_SkillIDBootshine) && (!IsKassatsuUp(entry.Actor, entry.Timestamp, entry.SkillID)))
                {
                    decimal CritRateBuff = _settings.BuffHistory.GetPlayerCritBuffPercent(entry.Timestamp, entry.ActorID);
                    entry.Actor.UpdateCriticalRate(entry.IsCritical, false, CritRateBuff);
                }
                bool IsClericStanceUp = this.IsClericStanceUp(entry.Actor, entry.Timestamp);
                // Jump, Spineshatter Dive and Spirits Within are not used to learn base damage.
                if ((entry.SkillID != c_SkillIDJump) && (entry.SkillID != c_SkillIDSpineshatterDive) && (entry.SkillID != c_SkillIDSpiritsWithin))
                {
                    // The per-potency value is learned only when positive. A result of 0, for
                    // Fester or an unknown potency, is never passed to UpdateBasePotency.
                    entry.damagePotencyMultiplier = CalculatePotencyMultiplier(entry.amount, entry.amount2, entry.IsCritical, entry.skill, entry.Actor, entry.Target, entry.Timestamp, entry.BuffTimeOffset, entry.ZoneID);
                    if (entry.damagePotencyMultiplier > 0)
                        entry.Actor.UpdateBasePotency(IsClericStanceUp, false, entry.IsCritical, entry.damagePotencyMultiplier, entry.Timestamp, _plugin);
                    // The base-potency update has already seen the crit flag. Zeroing the stored
                    // value afterwards means critical entries keep no per-potency value.
                    if (entry.IsCritical)
                        entry.damagePotencyMultiplier = 0.0M;
                }
            }
            // Heals follow the damage path but always sample the crit rate, with no skill
            // exclusions. Heal crit samples pass true as the second argument.
            if ((entry.skill != null) && (entry.skill.heal != null) && (entry.skill.heal.potency > 0))
            {
                decimal CritRateBuff = _settings.BuffHistory.GetPlayerCritBuffPercent(entry.Timestamp, entry.ActorID);
                entry.Actor.UpdateCriticalRate(entry.IsCritical, true, CritRateBuff);

                bool IsClericStanceUp = this.IsClericStanceUp(entry.Actor, entry.Timestamp);
                entry.healPotencyMultiplier = CalculatePotencyMultiplier(entry.amount, entry.amount2, entry.IsCritical, entry.skill, entry.Actor, entry.Target, entry.Timestamp, entry.BuffTimeOffset, entry.ZoneID);
                if (entry.healPotencyMultiplier > 0)
                    entry.Actor.UpdateBasePotency(IsClericStanceUp, true, entry.IsCritical, entry.healPotencyMultiplier, entry.Timestamp, _plugin);
                // As with damage, critical heals keep no per-potency value on the entry once the
                // learning step has run.
                if (entry.IsCritical)
                    entry.healPotencyMultiplier = 0.0M;
            }
        }

        /// <summary>
        /// Turns a logged hit back into an estimate of its amount with the crit and buffs removed.
        /// It returns 0 when there is no skill, for Fester, or when no base potency can be
        /// found, and callers treat 0 as a value to skip.
        /// </summary>
        private Decimal CalculatePotencyMultiplier(long amount1, int amount2, bool IsCritical, Ability Skill, Combatant actor, Combatant target, DateTime timestamp, int SecondsOffset, int ZoneID)
        {
            // Holds the logged amount, which is divided first by the crit factor and then by the
            // buffed potency, so the result is an amount per unit of potency. For example, a 300
            // crit gives 200. With 150 potency and buffs multiplying by 1.1, the divisor is 165,
            // and the result is about 1.21.
            Decimal DmgAmnt = amount1;
            Decimal BasePtcy = 0;

            if (Skill == null)
                return 0;
            if (Skill.id == c_SkillIDAFester)
                return 0;
            // A crit is taken as 1.5 times the normal hit.
            if (IsCritical)
                DmgAmnt /= 1.5M;
            // A nonzero amount2 selects the combo potency. For Chaos Thrust only, an amount2 above
            // 50 also adds 50 potency.
            if (amount2 != 0)
            {
                if (Skill.damage != null)
                {
                    if (Skill.id == c_SkillIDChaosThrust && amount2 > 50)
                        BasePtcy = Skill.damage.combopotency + 50;
                    else
                        BasePtcy = Skill.damage.combopotency;
                }
                else if (Skill.heal != null)
                    BasePtcy = Skill.heal.potency;
            }
            else
            {
                if (Skill.damage != null)
                {
                    // Below level 48, Death Blossom uses a fixed 60 potency instead of its table
                    // value.
                    if (Skill.id == c_SkillIDDeathBlossom && actor != null && actor.level < 48)
                        BasePtcy = 60;
                    else
                        BasePtcy = Skill.damage.potency;
                }
                else if (Skill.heal != null)
                    BasePtcy = Skill.heal.potency;
            }
            // Returning here avoids dividing by zero. Callers treat 0 as a result to skip.
            if (BasePtcy == 0)
                return 0;

            // The swing type is Ability whenever the skill has damage data, and Healing otherwise.
            // The result folds potency and multiplier together, so dividing by it removes both.
            decimal BuffEffectMult = CalculatePotencyBuffEffect(BasePtcy, actor, target, Skill.name, skill:Skill, proc:null, timestamp:timestamp, SecondsOffset:SecondsOffset, swingtype: Skill.damage != null ? SwingTypeEnum.Ability : SwingTypeEnum.Healing, zoneid: ZoneID);
            if (BuffEffectMult > 0)
                DmgAmnt /= BuffEffectMult;

            return DmgAmnt;
        }
        /// <summary>
        /// Returns basePotency after the potency effects are applied, times the product of every
        /// multiplier that applies. Effects come from the buff history for the actor and target ids
        /// at the timestamp, shifted by SecondsOffset. Damage multipliers count only for Ability
        /// swings, and heal multipliers only for Healing swings. Echo effects apply except on DoT
        /// procs.
        /// </summary>
        public decimal CalculatePotencyBuffEffect(decimal basePotency, Combatant actor, Combatant target, string skillname, Ability skill, Proc proc, DateTime timestamp, int SecondsOffset, SwingTypeEnum swingtype, int zoneid)
        {
            Decimal newPotency = basePotency;
            Decimal finalMult = 1;
            bool resistJobMultAlreadyCounted = false;

            // With neither side known, no buff lookup is possible, so the problem is logged and
            // the unchanged base potency is returned.
            if ((actor == null) && (target == null))
            {
                _plugin.LogProblematicCombatLog("ERROR: Cannot calculate buffs for [" + skillname + "] at [" + timestamp.TimeOfDay.ToString() + " ].");
                return newPotency;
            }

            // A null actor or target is looked up as id 0. Distinct drops duplicate records that
            // have the same actor, target, buff, stacks and time, so one effect is not counted
            // twice.
            var CurrentBuffs = _settings.BuffHistory.GetEffectBuffsForCombatants(actor == null ? 0 : actor.id, target == null ? 0 : target.id, timestamp, SecondsOffset).Select(x => new { actor = x.Actor, x.target, targetid = x.TargetID, x.buff, x.buffstacks, timestamp = x.Timestamp }).Distinct().ToList();

            // For skills in the ignore list, Defiance is dropped. Otherwise, if Unchained is
            // present, both are dropped, so neither is divided out of the hit.
            if (skill != null && Instance.GetIgnoreDefianceSkillIDs().Contains(skill.id))
            {
                CurrentBuffs = CurrentBuffs.Where(x => x.buff.id != c_BuffIDDefiance).ToList();
            }
            else if (CurrentBuffs.Any(x => x.buff.id == c_BuffIDUnchained))
            {
                CurrentBuffs = CurrentBuffs.Where(x => x.buff.id != c_BuffIDDefiance && x.buff.id != c_BuffIDUnchained).ToList();
            }


                            // Sums every effect that applies to this hit into one potency and one
                            // multiplier. An effect counts only if its skill list is empty or
                            // names this skill (lowercased). It must also be limited to this zone,
                            // or be zone-free while the buff has no entry for this zone, so a
                            // zone-specific entry replaces the generic one. Caster-side types
                            // count only when the buff sits on the actor, and receive and
                            // resistance types only when it sits on the target. Stacks default to
                            // 1, and Foe Requiem counts as 2 stacks when IsDoubleFoeRequiem says so.
                            foreach (var effect in from x in CurrentBuffs from y in x.buff.effects.Where(y => (!y.limitto.Any() || y.limitto.Contains(skillname.ToLower())) && (y.limitto_zoneid == zoneid || (y.limitto_zoneid == 0 && !x.buff.effects.Any(z => z.limitto_zoneid == zoneid))) && (y.type == EffectType.EchoBuff || (actor != null && x.targetid == actor.id && y.type == EffectType.HealCastMultiplier) || (target != null && x.targetid == target.id && y.type == EffectType.HealReceiveMultiplier) || (actor != null && x.targetid == actor.id && y.type == EffectType.AddPotency) || (actor != null && x.targetid == actor.id && y.type == EffectType.ReplacePotency) || (actor != null && x.targetid == actor.id && y.type == EffectType.DamageMultiplier) || (target != null && x.targetid == target.id && y.type == EffectType.DamageReceiveMultiplier) || (target != null && x.targetid == target.id && y.type == EffectType.ResistanceMultiplier))) select new { actorjobid = x.actor != null ? x.actor.jobid : 0, effect = y, buff = x.buff, buffstacks = (x.buff.id == c_BuffIDFoeRequiem && this._settings.BuffHistory.IsDoubleFoeRequiem(x.actor, x.timestamp)) ? 2 : (x.buffstacks > 0 ? x.buffstacks : 1) })
                            {
                                // Effects are applied in list order, so a ReplacePotency
                                // overwrites any AddPotency that came before it. Each multiplier
                                // is 1 plus amount times stacks over 100. For example, 20 with 1
                                // stack gives 1.2, and combined with a 1.1 effect it gives 1.32.
                                // An effect limited to Physical also matches Blunt, Piercing and
                                // Slashing skills. An Unknown limit matches everything, and a
                                // proc's own damage type can also match.
                                if (effect.effect.type == EffectType.AddPotency)
                                    newPotency += effect.effect.amount;
                                else if (effect.effect.type == EffectType.ReplacePotency)
                                    newPotency = effect.effect.amount;
                                else if (swingtype == SwingTypeEnum.Ability && effect.effect.type == EffectType.DamageMultiplier && ((effect.effect.limitto_damagetype == DamageType.Unknown || Instance.GetDamageTypeForSkill(skill, actor) == effect.effect.limitto_damagetype || (skill != null && skill.damage != null && effect.effect.limitto_damagetype == DamageType.Physical && (Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Blunt || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Piercing || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Slashing || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Physical)) || (proc != null && proc.damagetype == effect.effect.limitto_damagetype))))
                                {
                                    // Blood for Blood gives a flat 1.1 unless the actor has job 22 at
                                    // level 44 or above, where its listed amount times stacks is
                                    // used. This reads actor.jobid, so it relies on actor being
                                    // non-null whenever a caster-side effect matched.
                                    if (effect.buff.id == c_BuffIDBloodForBlood && (actor.jobid != 22 || actor.level < 44))
                                        finalMult *= (Decimal)1.1;
                                    else
                                        finalMult *= (Decimal)1 + effect.effect.amount * effect.buffstacks / 100;
                                }
                                else if (swingtype == SwingTypeEnum.Ability && effect.effect.type == EffectType.DamageReceiveMultiplier && ((effect.effect.limitto_damagetype == DamageType.Unknown || Instance.GetDamageTypeForSkill(skill, actor) == effect.effect.limitto_damagetype || (skill != null && skill.damage != null && effect.effect.limitto_damagetype == DamageType.Physical && (Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Blunt || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Piercing || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Slashing || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Physical)) || (proc != null && proc.damagetype == effect.effect.limitto_damagetype))))
                                {
                                    // Effects that sit on the target and raise the damage it takes
                                    // use the same formula as the caster's multipliers.
                                    finalMult *= (Decimal)1 + effect.effect.amount * effect.buffstacks / 100;
                                }
                                else if (swingtype == SwingTypeEnum.Ability && effect.effect.type == EffectType.ResistanceMultiplier && ((effect.effect.limitto_damagetype == DamageType.Unknown || Instance.GetDamageTypeForSkill(skill, actor) == effect.effect.limitto_damagetype || (skill != null && skill.damage != null && effect.effect.limitto_damagetype == DamageType.Physical && (Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Blunt || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Piercing || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Slashing || Instance.GetDamageTypeForSkill(skill, actor) == DamageType.Physical)) || (proc != null && proc.damagetype == effect.effect.limitto_damagetype))))
                                {
                                    // Only the first matching resistance effect is applied, so
                                    // several resistance buffs on one target do not stack.
                                    if (!resistJobMultAlreadyCounted)
                                        finalMult *= (Decimal)1 + effect.effect.amount * effect.buffstacks / 100;
                                    resistJobMultAlreadyCounted = true;
                                }
                                else if (swingtype == SwingTypeEnum.Healing && (effect.effect.type == EffectType.HealCastMultiplier || effect.effect.type == EffectType.HealReceiveMultiplier))
                                {
                                    // For heals, Blood for Blood gives a flat 1.1 unless the actor has
                                    // job 22. Mantra gives a flat 1.05 when the buff's source is
                                    // neither job 20 nor job 2. Otherwise the heal uses amount
                                    // times stacks. For example, amount 10 with 2 stacks gives
                                    // 1.20.
                                    if (effect.buff.id == c_BuffIDBloodForBlood && actor.jobid != 22)
                                        finalMult *= (Decimal)1.1;
                                    else if (effect.buff.id == c_BuffIDMantra && effect.actorjobid != 20 && effect.actorjobid != 2)
                                        finalMult *= (Decimal)1.05;
                                    else
                                        finalMult *= (Decimal)1 + effect.effect.amount * effect.buffstacks / 100;
                                }
                                else if (effect.effect.type == EffectType.EchoBuff && (proc == null || proc.triggertype != TriggerType.DoT))
                                    finalMult *= (Decimal)1 + (this._settings.BuffHistory.EchoBuffPercent > 0 ? this._settings.BuffHistory.EchoBuffPercent : 0);
                            }

            // Example: base potency 150 with an AddPotency of 30 and one 1.1 multiplier gives 180
            // × 1.1 = 198.
            return newPotency * finalMult;
        }



        /// <summary>
        /// Gives the raw hit without its crit or parry. A crit divides by 1.5. A parry then divides
        /// by 1 + amount2/100. For example, a 360 crit parried with amount2 20 gives 240, then 240
        /// / 1.2 = 200.
        /// </summary>
        public decimal GetBaseAmountDamage(LogEntry entry)
        {
            Decimal DmgAmnt = entry.amount;
            if (entry.IsCritical)
                DmgAmnt /= 1.5M;

            if (entry.IsParry)
                DmgAmnt /= 1.0M + (Decimal)entry.amount2 / 100;

            return DmgAmnt;
        }

        /// <summary>
        /// A full reset clears the learned potency of every memory combatant. Every call drops all
        /// log-only combatants, and later entries rebuild them.
        /// </summary>
        public void ResetPotencyData(bool bFull)
        {
            if (bFull)
            {
                foreach (var item in m_MemoryCombatants.Values)
                {
                    item.ResetPotency();
                }
            }
            m_LogCombatants.Clear();
        }

        /// <summary>
        /// Stores the caller's id list itself, not a copy. The name list is rebuilt only from ids
        /// already in the memory map, so names of unknown ids are missing until the next rebuild.
        /// </summary>
        public void SetCurrentPartyList(int newPartyCount, List<uint> newPartyList)
        {
            PartyCount = newPartyCount;
            PartyList = new List<string>();
            PartyIDList = newPartyList;
            foreach (var m in newPartyList)
            {
                if (m_MemoryCombatants.ContainsKey(m))
                {
                    Combatant c = m_MemoryCombatants[m];
                    PartyList.Add(c.name.ToLower());
                }
            }
        }

        /// <summary>
        /// Returns true when an entry should be kept under the current filter mode. All mode, or
        /// missing party lists, keeps everything. Self mode keeps entries involving the player or a
        /// pet the player owns. Party mode also keeps the first PartyCount party names or owners,
        /// and Alliance mode keeps any in the lists. Entries matching none of these return false.
        /// </summary>
        public bool CheckParseFilter(LogEntry entry)
        {
            ParseFilterMode ParseFilter = _settings.ParseFilter;

            if (PartyList == null || PartyIDList == null || ParseFilter == ParseFilterMode.All)
                return true;
            // A length mismatch means some party ids had no combatant when the list was set.
            // Rebuilding picks up names for any that have been added since.
            if (PartyList.Count != PartyIDList.Count)
                this.SetCurrentPartyList(this.PartyCount, PartyIDList);
            // Death entries with an "unknown" side are always kept, whatever the mode.
            if (entry.actor == "unknown" || entry.target == "unknown")
            {
                if (entry.amount == ACTWrapper.Dnum_Death)
                    return true;
            }

            // show self, party, alliance if in these modes
            if (ParseFilter == ParseFilterMode.Self || ParseFilter == ParseFilterMode.Party || ParseFilter == ParseFilterMode.Alliance)
            {
                // logic to handle current or previous session (imported) log lines
                if (entry.IsImport == true)
                {
                    // Imported lines are matched against the import player. Live lines are matched
                    // against the current player. Both also accept the localized word for the
                    // player.
                    if (entry.target == ImportPlayerName || entry.actor == ImportPlayerName || entry.target == You || entry.actor == You)
                        return true;
                    // An owner id equal to the player's id keeps entries for the player's pets.
                    if (entry.Target != null && entry.Target.owner_id == ImportPlayerID)
                        return true;
                    if (entry.Actor != null && entry.Actor.owner_id == ImportPlayerID)
                        return true;
                }
                else
                {
                    if (entry.target == CurrentPlayerName || entry.actor == CurrentPlayerName || entry.target == You || entry.actor == You)
                        return true;
                    if (entry.Target != null && entry.Target.owner_id == CurrentPlayerID)
                        return true;
                    if (entry.Actor != null && entry.Actor.owner_id == CurrentPlayerID)
                        return true;
                }

            }

            // show party or alliance if in party/alliance mode
            if (ParseFilter == ParseFilterMode.Party || ParseFilter == ParseFilterMode.Alliance)
            {
                if (PartyList == null || PartyIDList == null)
                    return true;
                if (PartyList.Count == 0 || PartyCount == 0)
                    return false;

                // Party mode looks only at the first PartyCount entries of each list. Alliance
                // mode searches the full lists.
                if (ParseFilter == ParseFilterMode.Party)
                {
                    if (PartyList.Take(PartyCount).Contains(entry.target) || PartyList.Take(PartyCount).Contains(entry.actor))
                        return true;
                    if (entry.Target != null && PartyIDList.Take(PartyCount).Contains(entry.Target.owner_id))
                        return true;
                    if (entry.Actor != null && PartyIDList.Take(PartyCount).Contains(entry.Actor.owner_id))
                        return true;
                }
                else
                {
                    if (PartyList.Contains(entry.target) || PartyList.Contains(entry.actor))
                        return true;
                    if (entry.Target != null && PartyIDList.Contains(entry.Target.owner_id))
                        return true;
                    if (entry.Actor != null && PartyIDList.Contains(entry.Actor.owner_id))
                        return true;
                }

            }

            // Reached in Self mode when the player is not involved, or when no party name or owner
            // matched.
            return false;
        }




        public uint GetCurrentPlayerID(bool bImport)
        {
            if (bImport)
                return ImportPlayerID;
            return CurrentPlayerID;
        }

        public string GetCurrentPlayerName(bool bImport)
        {
            if (bImport)
                return ImportPlayerName;
            return CurrentPlayerName;
        }
        /// <summary>
        /// Writes the pair that CheckParseFilter compares entries against, choosing the import slot
        /// or the live slot by bImport.
        /// </summary>
        public void SetCurrentPlayer(bool bImport, uint PlayerID, string Name)
        {
            if (bImport)
            {
                ImportPlayerID = PlayerID;
                ImportPlayerName = Name;
            }
            else
            {
                CurrentPlayerID = PlayerID;
                CurrentPlayerName = Name;
            }
        }

        /// <summary>
        /// Weapon damage is kept separately for live and imported logs, in the same way as the
        /// player id and name.
        /// </summary>
        public int GetPlayerWeaponDamage(bool bImport)
        {
            if (bImport)
                return ImportPlayerWeaponDamage;
            return CurrentPlayerWeaponDamage;
        }
        public void SetPlayerWeaponDamage(bool bImport, int WeaponDamage)
        {
            if (bImport)
                ImportPlayerWeaponDamage = WeaponDamage;
            else
                CurrentPlayerWeaponDamage = WeaponDamage;
        }

        /// <summary>
        /// Normalizes a logged name to the lowercase key form used by the combatant maps. Depending
        /// on LanguageID, it removes leading articles and maps the local word for the player to
        /// You. Any other LanguageID only lowercases and trims.
        /// </summary>
        public string FixCombatantName(string name)
        {
            name = name.ToLower().Trim();
            if (_settings.LanguageID == 1) //en
            {
                if (name == null)
                    return "";
                if (name == "you")
                    return (You);
                // Names of 4 characters or fewer are returned unchanged. This also keeps the
                // Substring calls below within range.
                if (name.Length <= 4)
                    return name;
                // Strips one English article, so "a bat" becomes "bat". Only the first matching
                // article is removed.
                if (name.Substring(0, 4) == "the ")
                    name = name.Substring(4);
                else if (name.Substring(0, 2) == "a ")
                    name = name.Substring(2);
                else if (name.Substring(0, 3) == "an ")
                    name = name.Substring(3);
            }
            else if (_settings.LanguageID == 2) //fr
            {
                // The French checks run in sequence, so stacked articles are all removed. For
                // example, "de la x" becomes "la x" and then "x".
                if (name.StartsWith("à "))
                    name = name.Substring(2);
                if (name.StartsWith("du "))
                    name = name.Substring(3);
                if (name.StartsWith("de "))
                    name = name.Substring(3);
                if (name.StartsWith("aux "))
                    name = name.Substring(4);
                if (name.StartsWith("des "))
                    name = name.Substring(4);
                if (name.StartsWith("l'"))
                    name = name.Substring(2);
                if (name.StartsWith("au "))
                    name = name.Substring(3);
                if (name.StartsWith("le "))
                    name = name.Substring(3);
                if (name.StartsWith("la "))
                    name = name.Substring(3);
            }
            else if (_settings.LanguageID == 3) //de
            {
                // German articles are removed in sequence before the word endings below are
                // adjusted.
                if (name.StartsWith("der "))
                    name = name.Substring(4);
                if (name.StartsWith("den "))
                    name = name.Substring(4);
                if (name.StartsWith("dem "))
                    name = name.Substring(4);
                if (name.StartsWith("ein "))
                    name = name.Substring(4);
                if (name.StartsWith("die "))
                    name = name.Substring(4);
                if (name.StartsWith("das "))
                    name = name.Substring(4);
                // Drops the last letter of a name ending in "ten", so "xten" becomes "xte".
                if (name.EndsWith("ten"))
                    name = name.Substring(0, name.Length - 1);
                // Each Replace rewrites every match in the name, not just the first.
                if (name.Contains("nen "))
                    name = name.Replace("nen ", "n ");
                if (name.Contains("ene "))
                    name = name.Replace("ene ", "en ");
                if (name.EndsWith(" ein"))
                    name = name.Substring(0, name.Length - 4);
                // Checked after the other German rules, and only an exact "dich" maps to the
                // player.
                if (name == "dich")
                    return (You);
            }
            return name;
        }




    }
}
