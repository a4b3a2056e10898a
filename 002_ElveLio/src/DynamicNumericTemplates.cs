/*
 * Turns a string with numbers into a reusable template key and, when a matching template exists,
 * fills that template back in with the original values. TryTranslate first replaces game markup
 * with RENPY markers. It then replaces standalone numbers, optionally followed by a listed unit,
 * with DYNAMIC markers, and the masked text prefixed with "unity:" becomes the dictionary key. The
 * template found under that key must use every captured marker exactly once and no other marker,
 * or the call fails with translation left null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ElveLio
{
    // Applies reusable templates such as "__OBMEREX_DYNAMIC_0__ m", only after
    // the surrounding game markup has been masked.
    internal static class DynamicNumericTemplates
    {
        /// <summary>
        /// Alternatives are tried in order: a non-nested {...} or [...] group, a literal "%%", a
        /// printf-style conversion such as "%(name)5.2f", and finally a lone "%", so even a stray
        /// percent sign is masked.
        /// </summary>
        private static readonly Regex Markup = new Regex(
            @"\{[^{}]*\}|\[[^\[\]]*\]|%%|" +
            @"%(?:\([^()]*\))?[#0\-+ ]*[0-9]*(?:\.[0-9]+)?[hlL]?" +
            @"[diouxXeEfFgGcrsa%]|%",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Existing markers are matched first so numbers inside them are never replaced; a number
        /// may carry separators and a trailing percent sign. A sign right after a digit joins two
        /// numbers, as in "10-20", and is not part of the second.
        /// </summary>
        private static readonly Regex Numbers = new Regex(
            @"__OBMEREX_[A-Z]+_[0-9]+__|(?:(?<![0-9])[-+])?[0-9]+(?:[,.][0-9]+)*(?:[%％])?",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Tells whether the text just before a number ends in a marker, so a number glued to a
        /// marker is not taken for part of a word.
        /// </summary>
        private static readonly Regex MarkerBefore = new Regex(
            @"__OBMEREX_[A-Z]+_[0-9]+__$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Takes the leading ASCII letters after a number, to be checked against Units.
        /// </summary>
        private static readonly Regex Unit = new Regex(
            "^[A-Za-z]+", RegexOptions.CultureInvariant);

        /// <summary>
        /// Group 1 chooses the list (markup or values) and group 2 the index into it.
        /// </summary>
        private static readonly Regex Tokens = new Regex(
            @"__OBMEREX_(RENPY|DYNAMIC)_([0-9]+)__",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Compared case-insensitively, so "KM" and "Km" also count as units.
        /// </summary>
        private static readonly HashSet<string> Units =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "m", "km", "cm", "mm", "mi", "ft", "yd", "in",
                "s", "ms", "min", "h", "hr",
                "g", "kg", "mg", "lb", "lbs",
                "hz", "khz", "mhz", "kb", "mb", "gb", "tb",
                "px", "fps", "hp", "mp", "xp"
            };

        /// <summary>
        /// Example: "Run 5 km" becomes key "unity:Run __OBMEREX_DYNAMIC_0__ km"; a template "Corre
        /// __OBMEREX_DYNAMIC_0__ km" gives "Corre 5 km".
        /// </summary>
        internal static bool TryTranslate(
            string source,
            IDictionary<string, string> templates,
            out string translation,
            out string key)
        {
            translation = null;
            key = null;
            // Input that already contains marker text is refused, so it cannot collide with the
            // generated markers.
            if (string.IsNullOrEmpty(source) ||
                source.IndexOf("OBMEREX_", StringComparison.Ordinal) >= 0)
            {
                return false;
            }
            var markup = new List<string>();
            // Markup is masked first so that digits inside tags or format codes never become
            // values. Markers are numbered in order of appearance, so "{b}5{/b}" becomes
            // "__OBMEREX_RENPY_0__5__OBMEREX_RENPY_1__".
            string masked = Markup.Replace(source, m =>
            {
                string marker =
                    "__OBMEREX_RENPY_" + markup.Count
                        .ToString(CultureInfo.InvariantCulture) + "__";
                markup.Add(m.Value);
                return marker;
            });
            var values = new List<string>();
            string pattern = Numbers.Replace(masked, m =>
            {
                if (m.Value.StartsWith("__OBMEREX_", StringComparison.Ordinal))
                {
                    return m.Value;
                }
                // A number right after a letter, digit or underscore is part of a word, such as
                // "x2", and stays literal. The exception is when that character closes a marker,
                // as in the "{b}5" example above, where 5 still becomes a value.
                if (m.Index > 0 && IsWord(masked[m.Index - 1]) &&
                    !MarkerBefore.IsMatch(
                        masked.Substring(0, m.Index)))
                {
                    return m.Value;
                }
                // Only a letter or underscore right after the number needs checking. A space,
                // punctuation or a following marker leaves the number dynamic.
                string after = masked
                    .Substring(m.Index + m.Length);
                if (after.Length > 0 &&
                    (IsLetter(after[0]) || after[0] == '_') &&
                    !after.StartsWith(
                        "__OBMEREX_", StringComparison.Ordinal))
                {
                    string unit = Unit.Match(after).Value;
                    string tail = after.Substring(unit.Length);
                    // "5km" becomes dynamic. "5kmh" and "3rd" stay literal because their letters
                    // are not a listed unit. "5km_x" also stays literal because the unit runs on
                    // into a word.
                    if (!Units.Contains(unit) ||
                        (tail.Length > 0 && IsWord(tail[0]) &&
                            !tail.StartsWith(
                                "__OBMEREX_",
                                StringComparison.Ordinal)))
                    {
                        return m.Value;
                    }
                }
                string marker =
                    "__OBMEREX_DYNAMIC_" + values.Count
                        .ToString(CultureInfo.InvariantCulture) + "__";
                values.Add(m.Value);
                return marker;
            });
            // Without any number there is nothing to template, so key also stays null.
            if (values.Count == 0)
            {
                return false;
            }
            // The key is set before the lookup, so a caller receives it even when no template
            // matches.
            key = "unity:" + pattern;
            if (!templates.TryGetValue(key, out string template) ||
                string.IsNullOrEmpty(template))
            {
                return false;
            }

            // Each marker index may be filled at most once. A repeated or out-of-range index, or a
            // non-canonical one such as "01" (it parses to 1, which prints as "1"), marks the
            // template invalid.
            var seenMarkup = new bool[markup.Count];
            var seenValues = new bool[values.Count];
            bool valid = true;
            string restored = Tokens.Replace(template, match =>
            {
                bool isMarkup =
                    match.Groups[1].Value == "RENPY";
                var target = isMarkup ? markup : values;
                var seen = isMarkup ? seenMarkup : seenValues;
                string digits = match.Groups[2].Value;
                if (!int.TryParse(digits, out int index) ||
                    index.ToString(
                        CultureInfo.InvariantCulture) != digits ||
                    index >= target.Count || seen[index])
                {
                    valid = false;
                    return match.Value;
                }
                seen[index] = true;
                return target[index];
            });
            // Every captured markup piece and value must appear in the template, so a template
            // that drops a number is rejected.
            foreach (bool wasSeen in seenMarkup)
            {
                valid &= wasSeen;
            }
            foreach (bool wasSeen in seenValues)
            {
                valid &= wasSeen;
            }
            // Leftover marker text, such as a marker kind that Tokens does not match, also fails,
            // and so does an empty result.
            if (!valid ||
                restored.IndexOf(
                    "OBMEREX_", StringComparison.Ordinal) >= 0 ||
                restored.Length == 0)
            {
                return false;
            }
            translation = restored;
            return true;
        }

        /// <summary>
        /// Counts ASCII letters only, so a number after "é" is not treated as inside a word.
        /// </summary>
        private static bool IsLetter(char value)
        {
            return (value >= 'A' && value <= 'Z') ||
                   (value >= 'a' && value <= 'z');
        }

        private static bool IsWord(char value)
        {
            return IsLetter(value) ||
                   (value >= '0' && value <= '9') ||
                   value == '_';
        }
    }
}
