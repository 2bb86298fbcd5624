/*
 * Feeds log lines to the host with the network scan turned off and checks what the plug-in makes
 * of them: how chat lines are shown, which defeat messages become deaths in English and German,
 * how incoming ability records turn into swings, and how DoT ticks are split. Each test first runs
 * the combatant lines from Lines, so the names in later lines resolve to known combatants.
 */
using System.Linq;
using Advanced_Combat_Tracker;
using FFXIV_ACT_Plugin.Parse;
using Xunit;
using static FFXIV_ACT_Plugin.Tests.Lines;

namespace FFXIV_ACT_Plugin.Tests
{
    public class MemoryLineTests
    {
        [Fact]
        public void AChatLineShowsItsCodeSourceAndMessage()
        {
            // memoryMode ticks the DisableNetworkScan setting after InitPlugin, so these lines are
            // read the way memory-scanned lines are.
            using (var host = new Host(memoryMode: true))
            {
                // The two-digit code "39" is shown padded to "0039", and the colon inside the
                // message stays. Only the end is compared, because the shown line starts with a
                // prefix that ends in "]".
                Assert.EndsWith("] 00:0039:Alice Archer:Hello:there", host.Line(Line("00", 1, "39", "Alice Archer", "Hello:there")));
            }
        }

        [Fact]
        public void ADefeatMessageIsADeath()
        {
            using (var host = new Host(memoryMode: true))
            {
                host.Swings(Combatants());
                // Code 0b3a has an empty source. The attacker and victim both come from the
                // wording "is defeated by".
                MasterSwing death = host.Swings(Line("00", 1, "0b3a", "", "The Striking Dummy is defeated by Alice Archer.")).Single();
                Assert.Equal(("Alice Archer", "Striking Dummy", ACTWrapper.Dnum_Death), (death.Attacker, death.Victim, death.Damage));

                // The German dummy has a new ID (40000002) and its German name, so the German
                // message's victim is a known combatant.
                host.Set("LanguageID", 2); // German
                host.Line(Line("03", 2, "40000002", "Trainingspuppe", "0", "32", "F4240", "0", "0"));
                death = host.Swings(Line("00", 3, "0b3a", "", "Die Trainingspuppe wurde von Alice Archer besiegt.")).Single();
                Assert.Equal(("Alice Archer", "Trainingspuppe", ACTWrapper.Dnum_Death), (death.Attacker, death.Victim, death.Damage));

                // An ordinary chat code adds no swing, even with the German wording active.
                Assert.Empty(host.Swings(Line("00", 4, "0039", "Alice Archer", "Guten Tag.")));
            }
        }

        [Fact]
        public void AnIncomingAbilityRecordIsASwing()
        {
            using (var host = new Host(memoryMode: true))
            {
                host.Swings(Combatants());
                // Incoming stores the damage in the high 16 bits of word 17, for example 1234 <<
                // 16, and the swing shows 1234 again.
                MasterSwing hit = host.Swings(Incoming(1, "Alice Archer", "Striking Dummy", 0x62, Alice, 1234)).Single();
                Assert.Equal(("Alice Archer", "Striking Dummy", "Straight Shot", 1234L, (int)SwingTypeEnum.Ability), (hit.Attacker, hit.Victim, hit.AttackType, (long)hit.Damage, hit.SwingType));

                // The layout is the same as for a hit, but skill 120 resolves to Cure, and that
                // makes the swing a healing swing.
                MasterSwing heal = host.Swings(Incoming(2, "Wren Healer", "Alice Archer", 120, Wren, 2000)).Single();
                Assert.Equal(("Cure", (int)SwingTypeEnum.Healing), (heal.AttackType, heal.SwingType));
            }
        }

        [Fact]
        public void ADoTTickIsSharedByPotency()
        {
            using (var host = new Host(memoryMode: true))
            {
                host.Swings(Combatants());
                // Zero-damage records are enough to put Aero and Bio on the dummy for the later
                // tick.
                host.Swings(
                    Incoming(1, "Wren Healer", "Striking Dummy", 121, Wren, 0),    // Aero, 30 potency a tick
                    Incoming(2, "Mira Scholar", "Striking Dummy", 164, Mira, 0));  // Bio, 40 potency a tick
                // In this 07 tick the actor fields are zero and the target is the dummy, with 700
                // damage.
                string tick = Line("07", 3, "0", "0", "0", "40000001", "Striking Dummy", "700", "0", "0", "0", "0", "0", "900000", "1000000");

                int before = host.Form.EncounterSwings.Count;
                Assert.EndsWith("] 07:DoT tick on Striking Dummy for 700 damage.", host.Line(tick));
                var shares = host.Form.EncounterSwings.Skip(before).ToList();
                // 700 is split 30:40 by potency, giving 300 and 400, in the order the DoTs were
                // applied.
                Assert.Equal(new[] { ("Wren Healer", "Aero", 300L), ("Mira Scholar", "Bio", 400L) }, shares.Select(x => (x.Attacker, x.AttackType, (long)x.Damage)));
                Assert.All(shares, x => Assert.Equal((int)SwingTypeEnum.DoT, x.SwingType));

                // With ShowRealDoTTicks set, the same tick adds the two shares and then a third
                // swing: the whole 700, with the attacker "Unknown".
                host.Set("ShowRealDoTTicks", true);
                var withReal = host.Swings(tick);
                Assert.Equal(3, withReal.Count);
                Assert.Equal(("Unknown", 700L), (withReal[2].Attacker, (long)withReal[2].Damage));

                // after both have run out, the tick is added whole
                Assert.Equal(700L, (long)host.Swings(tick.Replace(At(3), At(40))).Single().Damage);
            }
        }
    }
}
