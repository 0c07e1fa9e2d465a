/*
 * A small deterministic generator whose state advances by a fixed step, with each output mixed by
 * xor-shifts and multiplies, so an equal seed and number repeat the same sequence.
 */
namespace EndlessContainment;

internal struct LayoutRandom {
    uint state;

    internal LayoutRandom(int seed, int number) {
        // The number is offset by one so that egg 0 still alters the seed.
        state = unchecked((uint)seed ^ (0x9E3779B9u * (uint)(number + 1)));
    }

    uint Next() {
        unchecked {
            uint z = state += 0x9E3779B9u;
            z = (z ^ (z >> 16)) * 0x85ebca6bu;
            z = (z ^ (z >> 13)) * 0xc2b2ae35u;
            return z ^ (z >> 16);
        }
    }

    internal int Index(int count) {
        if (count < 1) throw new System.ArgumentOutOfRangeException(nameof(count));
        // Modulo keeps the result in 0..count-1; for example, count 3 and output 10 give 1.
        return (int)(Next() % (uint)count);
    }

    /// <summary>
    /// The top 24 bits scaled by 2^-24 give a fraction in [0, 1) that is spread between lo and hi.
    /// </summary>
    internal float Between(float lo, float hi)
        => lo + (hi - lo) * ((Next() >> 8) * (1f / 16777216f));
}
