/*
 * Lists the allowed guild colour codes, checks a code against that list and converts a code to a
 * Unity Color.
 */
using UnityEngine;

namespace Guilds
{
    /// <summary>Guild colours are picked from this fixed palette.</summary>
    public static class Palette
    {
        public static readonly string[] Colors =
        {
            "FFD27A", "FF8C42", "FF5A4E", "D9435E", "C77DFF", "8A7CFF",
            "5DA9FF", "4ED6E0", "55D68A", "A6E05A", "E8E8E8", "B08D5A"
        };

        public static bool IsValid(string hex)
        {
            foreach (string c in Colors)
                if (c == hex) return true;
            return false;
        }

        public static Color ToColor(string hex)
        {
            // Any parseable hex is accepted here, whether or not it is in the palette; empty or
            // unparseable input gets the fixed fallback colour.
            if (!string.IsNullOrEmpty(hex) && ColorUtility.TryParseHtmlString("#" + hex, out Color c)) return c;
            return new Color(1f, 0.82f, 0.48f, 1f);
        }
    }
}
