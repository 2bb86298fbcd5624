/*
 * Feeds crafted log lines through a Host and checks the swings, buff history and combatant history
 * they leave behind. Each test first sends Combatants() so that later lines can resolve ids such
 * as Alice or Mira to names. Times come from At(seconds), so the windows below are given in those
 * seconds.
 */
using System.Linq;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Parse;
using FFXIV_ACT_Plugin.Resources;
using Xunit;
using static FFXIV_ACT_Plugin.Tests.Lines;

namespace FFXIV_ACT_Plugin.Tests
{
    public class SwingTests
    {
        [Fact]
        public void MemoryBuffLinesBecomeSwingsAndEndInTheHistory()
        {
            using (var host = new Host(memoryMode: true))
            {
                host.Swings(Combatants());

                // The buff line is shown as type 05 and becomes a Buff swing named after the
                // effect, with the caster as attacker.
                string shown = host.Line(Buff("05", 1, 0x82, Alice, "Alice Archer", Alice, "Alice Archer", "20.00", 50000));
                Assert.EndsWith("] 05:Alice Archer gains the effect of Straight Shot from Alice Archer.", shown);
                MasterSwing buff = host.Form.EncounterSwings.Last();
                Assert.Equal(("Alice Archer", "Straight Shot", (int)SwingTypeEnum.Buff), (buff.Attacker, buff.AttackType, buff.SwingType));

                // A Stoneskin gain cast by Wren on Alice is recorded as a DamageShield swing, with
                // Wren as attacker and Alice as victim.
                MasterSwing shield = host.Swings(Buff("05", 2, Abilities.c_BuffIDStoneskin, Wren, "Wren Healer", Alice, "Alice Archer", "1800.00", 50000)).Single();
                Assert.Equal(("Wren Healer", "Alice Archer", 5000L, "DamageShield"), (shield.Attacker, shield.Victim, (long)shield.Damage, shield.DamageType));

                BuffHistory history = host.Plugin.LogParse.Settings.BuffHistory;
                // The buff gained at second 2 is still listed at 4; after the loss line at 5,
                // nothing is listed at 6 and no untracked entry remains.
                Assert.Single(history.GetBuffForCombatant(Wren, Alice, System.DateTime.Parse(At(4)), Abilities.c_BuffIDStoneskin));
                Assert.EndsWith("Alice Archer loses the effect of Stoneskin from Wren Healer.", host.Line(Buff("06", 5, Abilities.c_BuffIDStoneskin, Wren, "Wren Healer", Alice, "Alice Archer", "0.00", 50000)));
                Assert.Empty(history.GetBuffForCombatant(Wren, Alice, System.DateTime.Parse(At(6)), Abilities.c_BuffIDStoneskin));
                Assert.False(history.HasUntrackedEntry(Wren, Alice, Abilities.c_BuffIDStoneskin, System.DateTime.Parse(At(6))));
            }
        }

        [Fact]
        public void TheParseFilterKeepsSelfPartyAndAlliance()
        {
            using (var host = new Host())
            {
                host.Swings(Combatants());
                // A type 11 line with a count of 2 followed by three ids, which the Party and
                // Alliance checks below rely on.
                host.Line(Line("11", 0, "2", "10000001", "10000003", "10000005"));
                CombatantHistory history = host.Plugin.LogParse.Settings.CombatantHistory;
                LogEntry From(uint id) => new LogEntry { Actor = history.GetCombatant(id), Target = history.GetCombatant(Dummy) };

                host.Set("ParseFilter", (int)ParseFilterMode.Self);
                // The history is read again after the first filter change, and the Party and
                // Alliance checks reuse this reference.
                history = host.Plugin.LogParse.Settings.CombatantHistory;
                Assert.True(history.CheckParseFilter(From(Alice)));
                Assert.False(history.CheckParseFilter(From(Mira)));
                // Entries named only by text are checked too; "you" counts as self.
                Assert.True(history.CheckParseFilter(new LogEntry { actor = "you", target = "striking dummy" }));

                host.Set("ParseFilter", (int)ParseFilterMode.Party);
                Assert.True(history.CheckParseFilter(From(Mira)));
                Assert.True(history.CheckParseFilter(From(Eos)));   // Mira's pet
                Assert.False(history.CheckParseFilter(From(Bob)));  // third of the list, outside the party of 2
                // A death entry with an unknown actor still passes the Party filter.
                Assert.True(history.CheckParseFilter(new LogEntry { actor = "unknown", target = "striking dummy", amount = ACTWrapper.Dnum_Death }));

                host.Set("ParseFilter", (int)ParseFilterMode.Alliance);
                Assert.True(history.CheckParseFilter(From(Bob)));
                // Wren falls outside even the Alliance filter.
                Assert.False(history.CheckParseFilter(From(Wren)));
            }
        }

        [Fact]
        public void CombinePetsAddsAPetsSwingUnderItsOwner()
        {
            using (var host = new Host())
            {
                host.Swings(Combatants());
                string hit = Ability("21", 1, Eos, "Eos", 7, "Attack", Dummy, "Striking Dummy", 0x3, 0x640000);
                Assert.Equal("Eos", host.Swings(hit).Single().Attacker);
                host.Set("CombinePets", true);
                // The same line is credited to Eos before CombinePets is set and to Mira, her
                // owner, afterwards.
                Assert.Equal("Mira Scholar", host.Swings(hit).Single().Attacker);
            }
        }

        [Fact]
        public void PotencyCountsTheActorsAndTheTargetsBuffs()
        {
            using (var host = new Host(memoryMode: true))
            {
                host.Swings(Combatants());
                host.Swings(
                    Buff("05", 1, 117, Bob, "Bob Lancer", Bob, "Bob Lancer", "20.00", 50000),
                    Buff("05", 1, 140, Alice, "Alice Archer", Dummy, "Striking Dummy", "30.00", 1000000));
                CombatantHistory history = host.Plugin.LogParse.Settings.CombatantHistory;
                Abilities.Ability aero = Abilities.Instance.GetAbilityByID(121);
                // Potency uses a base of 100 for Bob's aero on the dummy at the given second, with
                // no offset.
                decimal Potency(int seconds) => history.CalculatePotencyBuffEffect(100, history.GetCombatant(Bob), history.GetCombatant(Dummy), "aero", aero, null, System.DateTime.Parse(At(seconds)), 0, SwingTypeEnum.Ability, 0);

                // Blood for Blood 30 % on a level 50 dragoon, Foe Requiem 3 % on the target
                Assert.Equal(133.9m, Potency(2));
                // Battle Voice on the bard when Foe Requiem starts doubles it
                host.Swings(
                    Buff("06", 3, 140, Alice, "Alice Archer", Dummy, "Striking Dummy", "0.00", 1000000),
                    Buff("05", 4, Abilities.c_BuffIDBattleVoice, Alice, "Alice Archer", Alice, "Alice Archer", "20.00", 50000),
                    Buff("05", 5, 140, Alice, "Alice Archer", Dummy, "Striking Dummy", "30.00", 1000000));
                // The expected values fit multiplied factors: 100 × 1.30 × 1.03 = 133.9 at second
                // 2, 100 × 1.30 × 1.06 = 137.8 once Foe Requiem is doubled, and 100 × 1.06 = 106
                // at 25.
                Assert.Equal(137.8m, Potency(6));
                // Blood for Blood has run out
                Assert.Equal(106m, Potency(25));

                // Kassatsu on a ninja marks its ninjutsu
                const uint nia = 0x10000006;
                // Nia's combatant line is sent before her Kassatsu buff so that the buff's actor
                // is known; the check at 32 falls one second into the 15 s buff.
                host.Swings(
                    Line("03", 30, "10000006", "Nia Ninja", "1E", "32", "C350", "2710", "0"),
                    Buff("05", 31, Abilities.c_BuffIDKassatsu, nia, "Nia Ninja", nia, "Nia Ninja", "15.00", 50000));
                Assert.True(history.IsKassatsuUp(history.GetCombatant(nia), System.DateTime.Parse(At(32)), 0x8da));
            }
        }

        [Fact]
        public void BuffLookupsWidenTheirWindowByTheOffset()
        {
            using (var host = new Host(memoryMode: true))
            {
                host.Swings(Combatants());
                // The buff starts at second 10 and lasts 10 s, so without an offset it covers 10
                // to 20.
                host.Line(Buff("05", 10, 0x82, Alice, "Alice Archer", Alice, "Alice Archer", "10.00", 50000));
                BuffHistory history = host.Plugin.LogParse.Settings.BuffHistory;
                int Found(int seconds, int offset) => history.GetBuffForCombatant(Alice, Alice, System.DateTime.Parse(At(seconds)), 0x82, offset).Count;

                Assert.Equal(1, Found(15, 0));
                Assert.Equal(0, Found(9, 0));
                // An offset of 2 widens the window on both sides, so seconds 9 and 22 are found
                // only with it.
                Assert.Equal(1, Found(9, 2));
                Assert.Equal(0, Found(22, 0));
                Assert.Equal(1, Found(22, 2));

                // the duration's point is read the same on a machine with a decimal comma
                StartTests.WithCulture("de-DE", () => host.Line(Buff("05", 30, 0x82, Alice, "Alice Archer", Alice, "Alice Archer", "2.50", 50000)));
                // Read as 2.5 s, the second buff runs from 30 to 32.5, so 32 finds it and 33 does
                // not.
                Assert.Equal(1, Found(32, 0));
                Assert.Equal(0, Found(33, 0));
            }
        }
    }
}
