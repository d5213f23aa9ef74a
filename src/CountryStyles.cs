/*
 * Holds a fixed table of six architectural styles and two ways to choose one. Get reads a
 * country's stored style index and clamps it into the table, while ForSeed derives an index from a
 * seed and an id. Each style bundles wall colours, a roof colour, an accent colour and a roof
 * shape.
 */
using UnityEngine;

namespace WorldOfObmerex
{
    // Архитектурные стили стран: страна фиксируется при генерации — либо явной Country.style
    // (для своих городов), либо воспроизводимо из seed.
    public static class CountryStyles
    {
        /// <summary>
        /// Indices stored in Country.style and returned by ForSeed point into this array, so
        /// inserting or reordering entries changes which style existing indices select.
        /// </summary>
        public static readonly Style[] All = new[]
        {
            new Style { name = "Европейский",   roofType = Roof.Gable,     roof = new Color(0.62f, 0.25f, 0.18f), accent = new Color(0.75f, 0.72f, 0.65f), walls = new[] { new Color(0.88f, 0.84f, 0.74f), new Color(0.75f, 0.6f, 0.45f), new Color(0.82f, 0.75f, 0.6f) } },
            new Style { name = "Японский",      roofType = Roof.Pagoda,    roof = new Color(0.2f, 0.2f, 0.24f),   accent = new Color(0.8f, 0.15f, 0.12f),  walls = new[] { new Color(0.92f, 0.9f, 0.84f), new Color(0.62f, 0.45f, 0.3f), new Color(0.85f, 0.8f, 0.7f) } },
            new Style { name = "Восточный",     roofType = Roof.FlatDome,  roof = new Color(0.25f, 0.55f, 0.65f), accent = new Color(0.95f, 0.92f, 0.85f), walls = new[] { new Color(0.9f, 0.8f, 0.6f), new Color(0.85f, 0.72f, 0.5f), new Color(0.95f, 0.9f, 0.78f) } },
            new Style { name = "Русский",       roofType = Roof.Onion,     roof = new Color(0.25f, 0.5f, 0.3f),   accent = new Color(0.9f, 0.75f, 0.25f),  walls = new[] { new Color(0.55f, 0.38f, 0.22f), new Color(0.92f, 0.9f, 0.85f), new Color(0.62f, 0.44f, 0.28f) } },
            new Style { name = "Китайский",     roofType = Roof.Chinese,   roof = new Color(0.85f, 0.65f, 0.15f), accent = new Color(0.78f, 0.12f, 0.1f),  walls = new[] { new Color(0.75f, 0.2f, 0.15f), new Color(0.88f, 0.84f, 0.75f), new Color(0.65f, 0.18f, 0.14f) } },
            new Style { name = "Скандинавский", roofType = Roof.Steep,     roof = new Color(0.16f, 0.16f, 0.18f), accent = new Color(0.92f, 0.92f, 0.9f),  walls = new[] { new Color(0.58f, 0.18f, 0.14f), new Color(0.85f, 0.7f, 0.35f), new Color(0.92f, 0.92f, 0.9f) } },
        };

        public static int Count => All.Length;

        /// <summary>
        /// A null country falls back to index 0, and an out-of-range style is clamped: 9 yields the
        /// last entry (index 5) and -2 yields the first.
        /// </summary>
        public static Style Get(Country c) => All[Mathf.Clamp(c != null ? c.style : 0, 0, All.Length - 1)];

        /// <summary>
        /// The second modulo and the added Count keep the result in 0..Count-1 even for a negative
        /// sum: seed -7 with id 0 gives -7 % 6 = -1, then (-1 + 6) % 6 = 5.
        /// </summary>
        public static int ForSeed(int seed, int id) => (((seed + id) % Count) + Count) % Count;

        public enum Roof { Gable, Pagoda, FlatDome, Onion, Chinese, Steep }

        public class Style
        {
            public string name;
            /// <summary>
            /// Each style in All defines three wall colours.
            /// </summary>
            public Color[] walls;
            public Color roof, accent;
            public Roof roofType;
        }
    }
}
