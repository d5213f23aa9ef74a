using System;

namespace WorldOfObmerex
{
    /// <summary>
    /// The simulation's own random source (SplitMix64): plain 64-bit integer maths, so the same
    /// seed gives the same numbers on every machine. The whole state is the public field state,
    /// so a saved and reloaded world keeps drawing the same sequence.
    /// </summary>
    public class Rng
    {
        public ulong state;

        public Rng(int seed) { state = (ulong)(long)seed ^ 0x9E3779B97F4A7C15UL; }

        /// <summary>The next 64 random bits.</summary>
        ulong Bits()
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>A number in [0, max); 0 when max is 0 or less.</summary>
        public int Next(int max)
        {
            if (max <= 0) return 0;
            return (int)(((Bits() >> 32) * (ulong)max) >> 32);
        }

        /// <summary>A number in [min, max); min when max is not above it.</summary>
        public int Next(int min, int max) { return min + Next(max - min); }

        /// <summary>A number in [0, 1) from the top 53 bits.</summary>
        public double NextDouble() { return (Bits() >> 11) * (1.0 / 9007199254740992.0); }
    }
}
