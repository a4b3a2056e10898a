/*
 * Turns text that contains numbers into an exact lookup key, and turns the found template back
 * into text. Ren'Py-style markup (brace and bracket groups, percent specifiers) is first replaced
 * with indexed RENPY tokens. Standalone numbers, optionally followed by a listed unit, then become
 * indexed DYNAMIC tokens. The masked string, prefixed with "unity:", is looked up in the template
 * dictionary. The template must use every captured token exactly once, and the originals are put
 * back by index, so a template may reorder them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElveLio
{
    // Only number-bearing dynamic text is tokenized, so every lookup remains an
    // exact string lookup. Protected Ren'Py markup is removed before numeric extraction.
    internal static class DynamicNumericTemplates
    {
        /// <summary>
        /// Alternatives are tried left to right: a brace or bracket group, a doubled percent, a
        /// printf-style specifier with an optional named key, and finally a lone percent, so every
        /// percent sign in the source gets masked.
        /// </summary>
        private static readonly Regex Markup = new Regex(@"\{[^{}]*\}|\[[^\[\]]*\]|%%|%(?:\([^()]*\))?[#0\-+ ]*[0-9]*(?:\.[0-9]+)?[hlL]?[diouxXeEfFgGcrsa%]|%", RegexOptions.CultureInvariant);
        /// <summary>
        /// Existing marker tokens match first so they pass through unchanged; a number may carry
        /// separators and a trailing ASCII or full-width percent sign, e.g. "-1,250.5%". A sign
        /// right after a digit joins two numbers, as in "10-20", and is not part of the second.
        /// </summary>
        private static readonly Regex Numbers = new Regex(@"__OBMEREX_[A-Z]+_[0-9]+__|(?:(?<![0-9])[-+])?[0-9]+(?:[,.][0-9]+)*(?:[%％])?", RegexOptions.CultureInvariant);
        /// <summary>
        /// Checks whether the text before a number ends in a token, so a number right after a token
        /// still counts as standalone even though the token ends in an underscore.
        /// </summary>
        private static readonly Regex MarkerBefore = new Regex(@"__OBMEREX_[A-Z]+_[0-9]+__$", RegexOptions.CultureInvariant);
        private static readonly Regex Unit = new Regex(@"^[A-Za-z]+", RegexOptions.CultureInvariant);
        private static readonly Regex Tokens = new Regex(@"__OBMEREX_(RENPY|DYNAMIC)_([0-9]+)__", RegexOptions.CultureInvariant);
        /// <summary>
        /// Letter runs allowed right after a number, compared case-insensitively, so "5KM" is
        /// tokenized but "5abc" keeps its digits.
        /// </summary>
        private static readonly HashSet<string> Units = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "m", "km", "cm", "mm", "mi", "ft", "yd", "in", "s", "ms", "min", "h", "hr", "g", "kg", "mg", "lb", "lbs", "hz", "khz", "mhz", "kb", "mb", "gb", "tb", "px", "fps", "hp", "mp", "xp" };

        internal static bool TryTranslate(string source, IDictionary<string, string> templates, out string translation, out string key)
        {
            translation = null;
            key = null;
            // Input that already holds token text is refused, so real text cannot be confused with
            // a generated token.
            if (string.IsNullOrEmpty(source) || source.IndexOf("OBMEREX_", StringComparison.Ordinal) >= 0)
                return false;

            var markup = new List<string>();
            // Each markup match becomes a token numbered by position; a leading "{b}" becomes
            // __OBMEREX_RENPY_0__, and its original is kept in markup.
            var masked = Markup.Replace(source, match =>
            {
                var token = "__OBMEREX_RENPY_" + markup.Count.ToString(CultureInfo.InvariantCulture) + "__";
                markup.Add(match.Value);
                return token;
            });

            var values = new List<string>();
            // Each masked number is replaced by an indexed token, so "HP 12/40" becomes "HP
            // __OBMEREX_DYNAMIC_0__/__OBMEREX_DYNAMIC_1__".
            var normalized = Numbers.Replace(masked, match =>
            {
                if (match.Value.StartsWith("__OBMEREX_", StringComparison.Ordinal))
                    return match.Value;
                // A number glued to a preceding letter, digit or underscore, as in "Lv2", stays
                // literal unless that preceding character closes a token.
                if (match.Index > 0 && IsWord(masked[match.Index - 1])
                    && !MarkerBefore.IsMatch(masked.Substring(0, match.Index)))
                    return match.Value;
                var suffix = masked.Substring(match.Index + match.Length);
                // A following letter or underscore only allows tokenizing when the letter run is a
                // known unit not followed by another word character: "10kg" qualifies, but "10kgx"
                // and "5_" stay literal.
                if (suffix.Length > 0 && (IsLetter(suffix[0]) || suffix[0] == '_') && !suffix.StartsWith("__OBMEREX_", StringComparison.Ordinal))
                {
                    var unit = Unit.Match(suffix).Value;
                    var remainder = suffix.Substring(unit.Length);
                    if (!Units.Contains(unit) || (remainder.Length > 0 && IsWord(remainder[0])
                        && !remainder.StartsWith("__OBMEREX_", StringComparison.Ordinal)))
                        return match.Value;
                }

                var token = "__OBMEREX_DYNAMIC_" + values.Count.ToString(CultureInfo.InvariantCulture) + "__";
                values.Add(match.Value);
                return token;
            });
            // Text with no tokenized number is not looked up at all.
            if (values.Count == 0)
                return false;

            // The key is set before the lookup, so the caller receives it even when no template
            // exists.
            key = "unity:" + normalized;
            if (!templates.TryGetValue(key, out var candidate) || string.IsNullOrEmpty(candidate))
                return false;

            var seenMarkup = new bool[markup.Count];
            var seenValues = new bool[values.Count];
            var valid = true;
            var restored = Tokens.Replace(candidate, match =>
            {
                var markupToken = match.Groups[1].Value == "RENPY";
                var occurrences = markupToken ? markup : values;
                var seen = markupToken ? seenMarkup : seenValues;
                var raw = match.Groups[2].Value;
                // The index must parse, be written canonically ("01" is rejected), be in range and
                // not be used yet. Any breach marks the template invalid.
                if (!int.TryParse(raw, out var index) || index.ToString(CultureInfo.InvariantCulture) != raw || index >= occurrences.Count || seen[index])
                {
                    valid = false;
                    return match.Value;
                }
                seen[index] = true;
                return occurrences[index];
            });

            // Every captured markup and number must appear in the template, so one that is left
            // out fails the match.
            foreach (var item in seenMarkup)
                valid &= item;
            foreach (var item in seenValues)
                valid &= item;
            // Leftover token text, such as a malformed token that Tokens did not match, or an
            // empty result, rejects the template.
            if (!valid || restored.IndexOf("OBMEREX_", StringComparison.Ordinal) >= 0 || restored.Length == 0)
                return false;

            translation = restored;
            return true;
        }

        private static bool IsLetter(char value)
        {
            return value >= 'A' && value <= 'Z' || value >= 'a' && value <= 'z';
        }

        private static bool IsWord(char value)
        {
            return IsLetter(value) || value >= '0' && value <= '9' || value == '_';
        }
    }
}
