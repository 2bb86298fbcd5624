/*
 * Keeps running tallies for one combatant, split into damage and heals. Each hit adds to a hit
 * count, a critical-hit count and a sum of the buff critical rate passed in. Potency multipliers
 * are summed and counted per kind and per cleric-stance state, and GetBasePotency averages them.
 * ResetPotency sets every tally back to zero.
 */
using System;

namespace FFXIV_ACT_Plugin.Parse
{
    /// <summary>
    /// A combatant as the parser knows it, with what it has learned of its critical rate and of
    /// its amount per potency point.
    /// </summary>
    public class Combatant
    {
        public uint id;
        public uint owner_id;
        public string name;
        public string nameabbrev1;
        public string nameabbrev2;
        public byte jobid;
        public byte level;
        public int max_hp;
        public int max_mp;

        // [0] damage, [1] heals
        private readonly int[] _hits = new int[2];
        private readonly int[] _criticalHits = new int[2];
        private readonly decimal[] _critBuffSum = new decimal[2];

        // [heal ? 1 : 0, clericStance ? 1 : 0]
        private readonly decimal[,] _potencySum = new decimal[2, 2];
        /// <summary>
        /// Each cell pairs with the same cell of _potencySum. For example, damage multipliers 2.0
        /// and 3.0 without stance leave [0,0] at sum 5.0 and count 2, so the average is 2.5.
        /// </summary>
        private readonly int[,] _potencyCount = new int[2, 2];

        public void UpdateCriticalRate(bool isCritical, bool isHeal, decimal critRateBuff)
        {
            int kind = isHeal ? 1 : 0;
            _hits[kind]++;
            if (isCritical)
            {
                _criticalHits[kind]++;
            }
            _critBuffSum[kind] += critRateBuff;
        }

        public void UpdateBasePotency(bool isClericStanceUp, bool isHeal, bool isCritical, decimal multiplier, DateTime timestamp, FFXIV_ACT_Plugin plugin)
        {
            int kind = isHeal ? 1 : 0;
            int stance = isClericStanceUp ? 1 : 0;
            _potencySum[kind, stance] += multiplier;
            _potencyCount[kind, stance]++;
        }

        /// <summary>The running average amount per potency point, or 0 while nothing is learned.</summary>
        public decimal GetBasePotency(bool isHeal, bool isClericStanceUp)
        {
            int kind = isHeal ? 1 : 0;
            int stance = isClericStanceUp ? 1 : 0;
            // The zero check avoids dividing by zero before any sample has been seen for that
            // pair.
            return _potencyCount[kind, stance] == 0 ? 0 : _potencySum[kind, stance] / _potencyCount[kind, stance];
        }

        public void ResetPotency()
        {
            Array.Clear(_hits, 0, 2);
            Array.Clear(_criticalHits, 0, 2);
            Array.Clear(_critBuffSum, 0, 2);
            // Length counts every cell of the 2x2 array, which is 4, so this clears the whole
            // multidimensional array and not only the first row.
            Array.Clear(_potencySum, 0, _potencySum.Length);
            Array.Clear(_potencyCount, 0, _potencyCount.Length);
        }
    }
}
