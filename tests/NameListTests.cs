/*
 * Checks the name lists and ability data that the plug-in loads. It covers lookups by skill, buff
 * and name; the damage type chosen for a skill; names after the LanguageID setting is changed; and
 * what unknown IDs give. A Host is built first, so InitPlugin has run and problems are reported to
 * its list.
 */
using System.Linq;
using FFXIV_ACT_Plugin.Parse;
using FFXIV_ACT_Plugin.Resources;
using Xunit;

namespace FFXIV_ACT_Plugin.Tests
{
    public class NameListTests
    {
        [Fact]
        public void AbilitiesLoadTheShippedDataOnTodaysDate()
        {
            using (var host = new Host())
            {
                Abilities abilities = Abilities.Instance;
                Assert.Equal("adloquium", abilities.GetAbilityByID(Abilities.c_SkillIDAdloquium).name);
                Assert.True(abilities.GetBuffById(Abilities.c_BuffIDStoneskin).damageshield);
                // Buff 143 maps back to aero, and aero's one buff is a DoT trigger.
                Assert.Equal("aero", abilities.GetAbilityByBuffId(143).name);
                Assert.Equal(Abilities.TriggerType.DoT, abilities.GetAbilityByName("aero").buffs.Single().proc.triggertype);
                Assert.True(abilities.IsIgnoreAbilityByBuffID(Abilities.c_BuffIDSprint));
                Assert.False(abilities.IsIgnoreAbilityByBuffID(Abilities.c_BuffIDStoneskin));

                // Job 0x16 is the dragoon's job ID in Lines.Combatants.
                var dragoon = new Combatant { jobid = 0x16 };
                // a skill without a damage type takes the job's; a skill's own type wins
                Assert.Equal(Abilities.DamageType.Piercing, abilities.GetDamageTypeForSkill(abilities.GetAbilityByID(Abilities.c_SkillIDJump), dragoon));
                Assert.Equal(Abilities.DamageType.Magic, abilities.GetDamageTypeForSkill(abilities.GetAbilityByID(121), dragoon));
                // The problem list is checked for load failures, since lookups alone would not
                // show a partial load.
                Assert.DoesNotContain(host.Problems, x => x.Contains("Cannot process abilities") || x.Contains("Cannot read"));
            }
        }

        [Fact]
        public void ALanguageChangeGivesThatLanguagesNames()
        {
            using (var host = new Host())
            {
                host.Set("LanguageID", 3); // Japanese
                // Index 3 of LanguageID selects Japanese, and the zone, skill, buff and ability
                // lookups all follow it.
                Assert.Equal("グリダニア：新市街", ZoneList.Instance.GetZoneNameById(132));
                Assert.Equal("攻撃", SkillList.Instance.GetSkillNameByID(Abilities.c_SkillIDAttack));
                Assert.Equal("ストンスキン", BuffList.Instance.GetBuffNameByID(Abilities.c_BuffIDStoneskin));
                Assert.Equal("攻撃", Abilities.Instance.GetAbilityByID(Abilities.c_SkillIDAttack).name);
                Assert.Equal("ストンスキン", Abilities.Instance.GetBuffById(Abilities.c_BuffIDStoneskin).name);
                Assert.Equal("オートアタック", Abilities.Instance.AutoAttackSkillName);
                // no translation known: the English name
                Assert.Equal("adloquium", SkillList.Instance.GetSkillNameByID(Abilities.c_SkillIDAdloquium));

                // Unknown IDs give different results: null from the zone and skill lists, but an
                // empty string from the buff list.
                Assert.Null(ZoneList.Instance.GetZoneNameById(9999));
                Assert.Null(SkillList.Instance.GetSkillNameByID(9999));
                Assert.Equal("", BuffList.Instance.GetBuffNameByID(9999));
            }
        }
    }
}
