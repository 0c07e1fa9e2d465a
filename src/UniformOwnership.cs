/*
 * Immutable set of owned uniform indices 0–192. Indices 0–63, 64–127 and 128–191 are bits in three
 * 64-bit masks, and index 192 is the single gold flag. With returns a modified copy.
 */
using UnityEngine;

namespace EndlessContainment
{
    internal readonly struct UniformOwnership
    {
        internal readonly ulong original, additional, gradients;
        internal readonly bool gold;
        internal UniformOwnership(ulong original, ulong additional, ulong gradients, bool gold)
            { this.original = original; this.additional = additional; this.gradients = gradients; this.gold = gold; }

        internal bool Contains(int index)
        {
            // Out-of-range indices are never owned. For example, index 130 is case 2, bit 2, and
            // index 192 reaches the gold case.
            if (index < 0 || index >= Uniforms.AddedCount) return false;
            ulong bit = 1UL << index % 64;
            switch (index / 64)
            {
                case 0: return (original & bit) != 0;
                case 1: return (additional & bit) != 0;
                case 2: return (gradients & bit) != 0;
                default: return gold;
            }
        }

        internal UniformOwnership With(int index)
        {
            // Out-of-range indices leave the set unchanged rather than throwing.
            if (index < 0 || index >= Uniforms.AddedCount) return this;
            ulong bit = 1UL << index % 64;
            switch (index / 64)
            {
                case 0: return new UniformOwnership(original | bit, additional, gradients, gold);
                case 1: return new UniformOwnership(original, additional | bit, gradients, gold);
                case 2: return new UniformOwnership(original, additional, gradients | bit, gold);
                default: return new UniformOwnership(original, additional, gradients, true);
            }
        }

        internal bool Any => original != 0 || additional != 0 || gradients != 0 || gold;
    }
}
