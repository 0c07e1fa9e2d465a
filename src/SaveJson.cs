/*
 * Splices the members of one JSON object into another by text alone, without parsing either.
 */
using System;

namespace EndlessContainment
{
    internal static class SaveJson
    {
        /// <summary>Appends sibling source-object fields to the game's own JSON object.</summary>
        internal static string AppendFields(string world, string fields)
        {
            // Each string is bounded by its first '{' and last '}', so any text outside those
            // braces in world is kept.
            int start = world.IndexOf('{');
            int end = world.LastIndexOf('}');
            int additionalStart = fields.IndexOf('{');
            int additionalEnd = fields.LastIndexOf('}');
            if (start < 0 || end <= start || additionalStart < 0 || additionalEnd <= additionalStart)
            {
                throw new FormatException("Expected JSON objects for the world and additional save fields.");
            }
            // The inner body of fields is used as is. An empty object leaves world unchanged.
            string sibling = fields.Substring(additionalStart + 1, additionalEnd - additionalStart - 1).Trim();
            if (sibling.Length == 0)
            {
                return world;
            }
            // Backs up over whitespace before the closing brace, which decides whether a comma is
            // needed. For example, "{ }" plus {"a":1} gives {"a":1 }, while {"x":2} gives
            // {"x":2,"a":1}.
            int close = end - 1;
            while (close > start && char.IsWhiteSpace(world[close]))
            {
                close--;
            }
            return world.Insert(close + 1, close > start ? "," + sibling : sibling);
        }
    }
}
