using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CSharpMedic.Services
{
    internal static class CodeContextHelpers
    {
        /// <summary>
        /// Removes duplicate using directives from the provided code by normalizing lines, preserving order, and appending a trailing semicolon if missing. Non-using lines are preserved in their original order.
        /// </summary>
        /// <param name="code">The source code text to process. If null, empty, or consists only of whitespace, the original string is returned unchanged.</param>
        /// <returns>A transformed source string with duplicate using directives removed and other lines appended in their original order; if no using directives are present or processing fails, the original text is returned.</returns>
        public static string RemoveDuplicateUsings(this string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return code;

            try
            {
                // Normalizing CRLF to LF first keeps a stray '\r' out of each line; output is
                // rebuilt with AppendLine, so line endings become Environment.NewLine.
                var lines = code.Replace("\r\n", "\n").Split('\n');
                var seen = new HashSet<string>(StringComparer.Ordinal);
                var usings = new List<string>();
                var rest = new List<string>();

                foreach (var line in lines)
                {
                    var t = line.Trim();
                    // Directive lines start with "using " but using statements and declarations
                    // also do; "using (", "using var " and "using Type name =" are excluded so they
                    // stay in place, while "using static" and "using Alias =" are directives.
                    if (t.StartsWith("using ", StringComparison.Ordinal)
                        && !t.StartsWith("using (", StringComparison.Ordinal)
                        && !t.StartsWith("using var ", StringComparison.Ordinal)
                        && !Regex.IsMatch(t, @"^using\s+[^=;(]+\s+\w+\s*="))
                    {
                        // The key is the trimmed line with a semicolon appended when missing, so
                        // "using System" and "using System;" count as one directive and
                        // indentation differences never create duplicates.
                        var key = t.EndsWith(";") ? t : t + ";";
                        if (!seen.Contains(key))
                        {
                            seen.Add(key);
                            usings.Add(key);
                        }
                    }
                    else
                    {
                        rest.Add(line);
                    }
                }

                // With no directives the input is returned untouched, line endings included.
                if (usings.Count == 0) return code;

                // All directives are hoisted to the top in first-seen order, followed by one blank
                // line and then every other line, so directives found deeper in the file move up.
                var sb = new StringBuilder();
                foreach (var u in usings) sb.AppendLine(u);
                sb.AppendLine();
                foreach (var r in rest) sb.AppendLine(r);
                // TrimEnd drops the final newline and any trailing blank lines of the input.
                return sb.ToString().TrimEnd();
            }
            catch
            {
                // If anything goes wrong, return the original text
                return code;
            }
        }

        /// <summary>
        /// Splits text into lines on "\r\n", "\r" and "\n", keeping empty lines.
        /// </summary>
        public static string[] SplitLines(this string text) =>
            text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

        /// <summary>
        /// Determines whether the specified text contains any of the given substrings using ordinal string comparison.
        /// </summary>
        /// <param name="text">The string to search in. If null or empty, the method returns false.</param>
        /// <param name="patterns">One or more substrings to search for; empty or null pattern strings are ignored.</param>
        /// <returns>`true` if any non-empty pattern is found within <paramref name="text"/>, `false` otherwise.</returns>
        public static bool ContainsAny(string? text, params string[] patterns)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var p in patterns)
            {
                if (string.IsNullOrEmpty(p))
                {
                    continue;
                }
                if (text.Contains(p, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the given sequence contains any of the specified string values.
        /// </summary>
        /// <param name="source">The sequence of strings to search; may be <c>null</c>.</param>
        /// <param name="values">One or more string values to search for.</param>
        /// <returns>`true` if any of the values are present in the sequence, `false` otherwise or if <paramref name="source"/> is <c>null</c> (ordinal comparison).</returns>
        public static bool ContainsAny(this IEnumerable<string>? source, params string[] values)
        {
            if (source == null) return false;
            // Use a HashSet for O(1) lookups
            var set = new HashSet<string>(source, StringComparer.Ordinal);
            foreach (var v in values)
            {
                // A null entry in values simply fails to match.
                if (set.Contains(v)) return true;
            }
            return false;
        }
    }
}
