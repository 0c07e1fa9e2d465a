/*
 * Turns a fixed palette of named colours into extra uniform catalog entries. Each colour that
 * clashes with an existing entry, or with an earlier palette colour, is moved to the nearest free
 * RGB value. Every entry gets an id from Uniforms.ExtraId at 64 plus its palette index, and a
 * price from Uniforms.Price using the caller's highest value and one draw from a LayoutRandom.
 * Generate is an iterator, so the existing entries are only read when the result is first
 * enumerated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EndlessContainment
{
    internal static class UniformPalette
    {
        /// <summary>
        /// Each entry pairs a display key with a packed 0xRRGGBB value. An entry's position sets
        /// its id offset and its turn in the random draws, so reordering or inserting entries
        /// changes both.
        /// </summary>
        private static readonly (string Name, int Rgb)[] NewColors =
        {
            ("Oxblood", 0x4D1422), ("Black Cherry", 0x651D39), ("Garnet Red", 0x97263C),
            ("Cardinal Red", 0xB93847), ("Guava Pink", 0xE05C72), ("Coral Blush", 0xEB939D),
            ("Rosewater", 0xE9B3C4), ("Shell Pink", 0xF5D7DD), ("Espresso", 0x382820),
            ("Chestnut Brown", 0x603622), ("Paprika", 0xB44C28), ("Tangerine", 0xDB702F),
            ("Caramel", 0xBA8A5E), ("Melon Sorbet", 0xF4B08A), ("Goldenrod", 0xC79923),
            ("Lemon Chiffon", 0xEFE1A0), ("Black Spruce", 0x183A2D), ("Kelp Green", 0x265143),
            ("Malachite", 0x22844C), ("Basil Green", 0x549336), ("Pistachio", 0xA6CC67),
            ("Pear Green", 0xC5D447), ("Cucumber Peel", 0x91BC96), ("Pale Mint", 0xC2E8C6),
            ("Deep Turquoise", 0x17616A), ("Kingfisher Teal", 0x117E8F), ("Pool Blue", 0x29A8B5),
            ("Aqua Mist", 0x9FDED9), ("Midnight Navy", 0x18263E), ("Prussian Blue", 0x204363),
            ("Cobalt Blue", 0x2F64B3), ("Cornflower", 0x6E98DF), ("Raincloud Blue", 0x526372),
            ("Denim Wash", 0x668EAC), ("Blue Hydrangea", 0x9FB6E6), ("Frost Blue", 0xC7DEEA),
            ("Black Iris", 0x2A2149), ("Amethyst", 0x7758AC), ("Wisteria", 0xA294D1),
            ("Lavender Milk", 0xDDD1EE), ("Wine Plum", 0x652044), ("Boysenberry", 0x8B3E70),
            ("Fuchsia Bloom", 0xC04A9A), ("Peony", 0xDB8FB4), ("Carbon Black", 0x27272B),
            ("Graphite", 0x46434C), ("Pewter", 0x666970), ("Cool Silver", 0xAAB1BB),
            ("Fog Grey", 0xC8CBD0), ("Chalk White", 0xEBEDEF), ("Smoked Taupe", 0x6B5E5A),
            ("Greige", 0xB6A9A2), ("Almond Cream", 0xE7D5B6), ("Parchment", 0xEAE6D1),
            ("Oat Milk", 0xF4EBDD), ("Warm Linen", 0xD5C9B4), ("Ash Olive", 0x696759),
            ("Silver Sage", 0xAEB9AC), ("Iron Teal", 0x435B60), ("Glacial White", 0xE2EFEC),
            ("Mauve Stone", 0x9D838F), ("Rose Quartz", 0xCCACB9), ("Brick Dust", 0x9D605C),
            ("Desert Sand", 0xCBAD9A)
        };

        internal static IEnumerable<CoatCatalogEntry> Generate(int highest, IEnumerable<CoatCatalogEntry> existing)
        {
            HashSet<int> used = new HashSet<int>();
            // Null entries are skipped. Colours are compared by their 24-bit byte value, so two
            // Colors that round to the same bytes count as one.
            foreach (CoatCatalogEntry entry in existing) if (entry != null) used.Add(ColorKey(entry.color));
            // The generator is created with constant arguments and drawn from exactly once per
            // palette entry, in palette order.
            LayoutRandom random = new LayoutRandom(0x54A47C93, 0);
            for (int i = 0; i < NewColors.Length; i++)
            {
                (string name, int preferred) = NewColors[i];
                // The reserved value is added to the used set, so later palette entries also avoid
                // it.
                int rgb = ReserveColor(preferred, used);
                yield return new CoatCatalogEntry
                {
                    id = Uniforms.ExtraId(Uniforms.OriginalAddedCount + i),
                    nameKey = name,
                    color = FromRgb(rgb),
                    priceCents = Uniforms.Price(highest, 125 + random.Index(151)),
                    ownedByDefault = false
                };
            }
        }

        /// <summary>
        /// The high byte is red and the low byte is blue, and alpha is always opaque. For example,
        /// 0x4D1422 gives r=0x4D, g=0x14, b=0x22.
        /// </summary>
        internal static Color32 FromRgb(int rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        internal static int ColorKey(Color color)
        {
            // The implicit Color to Color32 conversion quantises each channel to 0–255. Alpha is
            // ignored in the key.
            Color32 value = color;
            return value.r << 16 | value.g << 8 | value.b;
        }

        private static int ReserveColor(int preferred, HashSet<int> used)
        {
            // HashSet.Add returns false when the value is already present, so it both tests and
            // reserves.
            if (used.Add(preferred)) return preferred;
            Color32 color = FromRgb(preferred);
            // Tries shifting all three channels together by ±6, ±12, … up to ±252, darker before
            // lighter, clamped to 0–255. Clamped candidates that repeat an earlier one are simply
            // rejected by Add.
            for (int step = 6; step < 256; step += 6)
            foreach (int direction in new[] { -step, step })
            {
                int r = Math.Max(0, Math.Min(255, color.r + direction));
                int g = Math.Max(0, Math.Min(255, color.g + direction));
                int b = Math.Max(0, Math.Min(255, color.b + direction));
                int candidate = r << 16 | g << 8 | b;
                if (used.Add(candidate)) return candidate;
            }
            int fallback = preferred;
            // Adding 0x010101 is plain integer addition, so carries cross channels. Because the
            // step is odd, the sequence visits every 24-bit value, and the loop ends whenever
            // fewer than all 2^24 colours are used.
            do { fallback = (fallback + 0x010101) & 0xFFFFFF; } while (!used.Add(fallback));
            return fallback;
        }
    }
}
