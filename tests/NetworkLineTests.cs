/*
 * Feeds network lines (21/22 abilities, 26/30 buffs, 24 DoT ticks, 25 deaths) through the host and
 * checks the swings that result. Effects are decoded from flag/value pairs: the low byte of flags
 * is the kind, higher bits mark criticals, and the amount sits in the value's high 16 bits.
 * Learned potency is also checked for how it weights the DoT shares.
 */
using System;
using System.Linq;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Parse;
using FFXIV_ACT_Plugin.Resources;
using Xunit;
using static FFXIV_ACT_Plugin.Tests.Lines;

namespace FFXIV_ACT_Plugin.Tests
{
    public class NetworkLineTests
    {
        [Fact]
        public void AbilityLinesBecomeDamageHealAndMissSwings()
        {
            using (var host = new Host())
            {
                host.Swings(Combatants());
                // Kind 3 is damage, and 0x2000 marks it critical. The amount is 0x4D20000 >> 16 =
                // 0x4D2 = 1234.
                MasterSwing hit = host.Swings(Ability("21", 1, Alice, "Alice Archer", 0x62, "Straight Shot", Dummy, "Striking Dummy", 0x2003, 0x4D20000)).Single();
                Assert.Equal(("Alice Archer", "Striking Dummy", "Straight Shot", 1234L, true, (int)SwingTypeEnum.Ability), (hit.Attacker, hit.Victim, hit.AttackType, (long)hit.Damage, hit.Critical, hit.SwingType));

                // Kind 4 is a heal, and 0x200000 marks it critical. The amount is 0x7D00000 >> 16
                // = 0x7D0 = 2000.
                MasterSwing heal = host.Swings(Ability("21", 2, Wren, "Wren Healer", 120, "Cure", Alice, "Alice Archer", 0x200004, 0x7D00000)).Single();
                Assert.Equal(("Cure", 2000L, true, (int)SwingTypeEnum.Healing), (heal.AttackType, (long)heal.Damage, heal.Critical, heal.SwingType));

                // Kind 1 gives a miss, and skill 7 "Attack" makes this an autoattack swing.
                MasterSwing miss = host.Swings(Ability("21", 3, Dummy, "Striking Dummy", 7, "Attack", Alice, "Alice Archer", 0x1, 0)).Single();
                Assert.Equal((ACTWrapper.Dnum_Miss, (int)SwingTypeEnum.Autoattack), (miss.Damage, miss.SwingType));

                // Two 22 lines with the same skill and time give one swing per target: 0x64 = 100
                // and 0x32 = 50.
                var area = host.Swings(
                    Ability("22", 4, Bob, "Bob Lancer", 0x8CE, "Death Blossom", Dummy, "Striking Dummy", 0x3, 0x640000),
                    Ability("22", 4, Bob, "Bob Lancer", 0x8CE, "Death Blossom", Alice, "Alice Archer", 0x3, 0x320000));
                Assert.Equal(new[] { ("Striking Dummy", 100L), ("Alice Archer", 50L) }, area.Select(x => (x.Victim, (long)x.Damage)));
            }
        }

        [Fact]
        public void EffectsDecodeByKindFlagsAndSize()
        {
            using (var host = new Host())
            {
                host.Swings(Combatants());
                // Returns the one swing a single-target hit makes, or null when it makes none.
                MasterSwing Hit(uint flags, uint value) => host.Swings(Ability("21", 1, Alice, "Alice Archer", 0x62, "Straight Shot", Dummy, "Striking Dummy", flags, value)).SingleOrDefault();

                // Kinds 5 and 6 carry their amount just as damage does.
                Assert.Equal(100L, (long)Hit(0x5, 0x640000).Damage);            // blocked
                Assert.Equal(100L, (long)Hit(0x6, 0x640000).Damage);            // parried
                Assert.Null(Hit(0xE, 0x640000));                                // a buff effect makes no swing
                Assert.False(Hit(0x200003, 0x640000).Critical);                 // the heal's flag on damage
                Assert.False(Hit(0x2004, 0x640000).Critical);                   // the damage flag on a heal
                // With 0x14005, value >> 16 gives 0x1, and the low byte 0x05 moved up 16 bits
                // gives 0x50000. Together that is 0x50001, or 327681.
                Assert.Equal(0x50001L, (long)Hit(0x3, 0x14005).Damage);         // large amount: (value >> 16) | (low byte << 16)
                // the actor's half of a single-target line is not the target's
                string actorHalf = Ability("22", 1, Alice, "Alice Archer", 0x62, "Straight Shot", Dummy, "Striking Dummy", 0x3, 0x640000).Replace("22|", "21|");
                // After the swap, the effect pair sits in fields 16-23, which a 21 line does not
                // read as the target's, so no swing is made.
                Assert.Empty(host.Swings(actorHalf));
            }
        }

        [Fact]
        public void BuffDoTAndDeathLines()
        {
            using (var host = new Host())
            {
                host.Swings(Combatants());
                MasterSwing shield = host.Swings(NetworkBuff("26", 1, Abilities.c_BuffIDStoneskin, "Stoneskin", "1800.00", Wren, "Wren Healer", Alice, "Alice Archer")).Single();
                // The shield swing carries the DamageShield damage type, with Wren as attacker and
                // Alice as victim.
                Assert.Equal(("Wren Healer", "Alice Archer", 5000L, "DamageShield"), (shield.Attacker, shield.Victim, (long)shield.Damage, shield.DamageType));
                host.Line(NetworkBuff("30", 2, Abilities.c_BuffIDStoneskin, "Stoneskin", "0.00", Wren, "Wren Healer", Alice, "Alice Archer"));
                // The 30 loss line removed Stoneskin from the buff history, so nothing is found at
                // second 3.
                Assert.Empty(host.Plugin.LogParse.Settings.BuffHistory.GetBuffForCombatant(Wren, Alice, DateTime.Parse(At(3)), Abilities.c_BuffIDStoneskin));

                host.Line(NetworkBuff("26", 3, 143, "Aero", "18.00", Wren, "Wren Healer", Dummy, "Striking Dummy"));
                // The tick amount 1F4 is 500, and the buff field 8F is 143, which is Aero. Aero
                // was applied at second 3, so the tick goes to Wren.
                MasterSwing tick = host.Swings(Line("24", 6, "40000001", "Striking Dummy", "DoT", "1F4", "8F")).Single();
                Assert.Equal(("Wren Healer", "Aero", 500L, (int)SwingTypeEnum.DoT), (tick.Attacker, tick.AttackType, (long)tick.Damage, tick.SwingType));

                // The victim's ID and name come first, then the killer's.
                MasterSwing death = host.Swings(Line("25", 7, "40000001", "Striking Dummy", "10000001", "Alice Archer")).Single();
                Assert.Equal(("Alice Archer", "Striking Dummy", ACTWrapper.Dnum_Death), (death.Attacker, death.Victim, death.Damage));
            }
        }

        [Fact]
        public void LearnedPotencyWeighsTheDoTShares()
        {
            using (var host = new Host())
            {
                // ParsePotency learns damage per potency point from the two direct hits below.
                host.Set("ParsePotency", true);
                host.Swings(Combatants());
                host.Swings(
                    Ability("21", 1, Wren, "Wren Healer", 121, "Aero", Dummy, "Striking Dummy", 0x3, 600u << 16),     // 30 potency: 20 a point
                    Ability("21", 2, Bob, "Bob Lancer", 88, "Chaos Thrust", Dummy, "Striking Dummy", 0x3, 1000u << 16),  // 100 potency: 10 a point
                    NetworkBuff("26", 3, 143, "Aero", "18.00", Wren, "Wren Healer", Dummy, "Striking Dummy"),
                    NetworkBuff("26", 3, 118, "Chaos Thrust", "30.00", Bob, "Bob Lancer", Dummy, "Striking Dummy"));

                // Aero's 30 potency a tick x 20 against Chaos Thrust's 35 x 10
                var shares = host.Swings(Line("24", 6, "40000001", "Striking Dummy", "DoT", "3B6", "0"));
                // The tick 0x3B6 is 950, and the weights are 30×20 = 600 and 35×10 = 350, which
                // sum to 950, so each share is exact.
                Assert.Equal(new[] { ("Wren Healer", 600L), ("Bob Lancer", 350L) }, shares.Select(x => (x.Attacker, (long)x.Damage)));
            }
        }
    }
}
