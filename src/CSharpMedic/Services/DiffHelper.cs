/*
 * Prints a line diff between two texts. ComputeLcsDiff compares lines after trimming, fills a
 * longest-common-subsequence table and walks it back from the end to label each line as unchanged,
 * removed or added. ShowDiff then logs the lines in order, each marked by its type.
 */
using System;
using System.Collections.Generic;
using CSharpMedic.Infrastructure;

namespace CSharpMedic.Services;

public static class DiffHelper
{
    /// <summary>
    /// Identical texts only get a notice. If building the diff throws, the final text is printed
    /// whole instead.
    /// </summary>
    public static void ShowDiff(string original, string final)
    {
        ConsoleHelper.WriteLine("\n📋 Изменения:", ConsoleColor.Cyan);
        ConsoleHelper.WriteLine(new string('─', 60), ConsoleColor.Cyan);

        if (original == final)
        {
            ConsoleHelper.WriteLine("  (код не изменился)", ConsoleColor.Gray);
            return;
        }

        try
        {
            var oldLines = original.SplitLines();
            var newLines = final.SplitLines();
            var diff = ComputeLcsDiff(oldLines, newLines);

            foreach (var line in diff)
            {
                var prefix = line.Type switch
                {
                    DiffType.Removed => "-",
                    DiffType.Added => "+",
                    _ => " "
                };
                switch (line.Type)
                {
                    case DiffType.Removed:
                        UILog.DiffRemoved(prefix + " " + line.Content);
                        break;
                    case DiffType.Added:
                        UILog.DiffAdded(prefix + " " + line.Content);
                        break;
                    default:
                        UILog.Info("  " + line.Content);
                        break;
                }
            }
        }
        catch (Exception)
        {
            UILog.Info("⚠️ Не удалось построить diff, результат:");
            ConsoleHelper.WriteLine(final, ConsoleColor.Green);
        }

        ConsoleHelper.WriteLine(new string('─', 60), ConsoleColor.Cyan);
    }

    /// <summary>
    /// lcsLengths[i, j] holds the LCS length of the first i lines of a and the first j lines of b,
    /// so memory grows as n times m.
    /// </summary>
    private static List<DiffLine> ComputeLcsDiff(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length;
        var lcsLengths = new int[n + 1, m + 1];

        for (int i = 1; i <= n; i++)
            for (int j = 1; j <= m; j++)
                if (AreLinesEqual(a[i - 1], b[j - 1]))
                    lcsLengths[i, j] = lcsLengths[i - 1, j - 1] + 1;
                else
                    lcsLengths[i, j] = Math.Max(lcsLengths[i - 1, j], lcsLengths[i, j - 1]);

        var result = new List<DiffLine>();
        int x = n, y = m;

        // The walk starts at the end and prefers Added on ties. For example, a = [A, B] and b =
        // [A, C] gives C+, B-, A, which the reversal at the end turns into A, B-, C+, so removals
        // come before additions.
        while (x > 0 || y > 0)
        {
            if (x > 0 && y > 0 && AreLinesEqual(a[x - 1], b[y - 1]))
            {
                // Unchanged lines show the original's text, which may differ from the new text in
                // surrounding whitespace.
                result.Add(new DiffLine { Type = DiffType.Equal, Content = a[x - 1] });
                x--; y--;
            }
            else if (y > 0 && (x == 0 || lcsLengths[x, y - 1] >= lcsLengths[x - 1, y]))
            {
                result.Add(new DiffLine { Type = DiffType.Added, Content = b[y - 1] });
                y--;
            }
            else
            {
                result.Add(new DiffLine { Type = DiffType.Removed, Content = a[x - 1] });
                x--;
            }
        }

        result.Reverse();
        return result;
    }

    /// <summary>
    /// Null counts as empty, and differences only in leading or trailing whitespace are not
    /// reported as changes.
    /// </summary>
    private static bool AreLinesEqual(string? a, string? b)
    {
        return (a ?? "").Trim() == (b ?? "").Trim();
    }

    private enum DiffType { Equal, Removed, Added }

    private class DiffLine { public DiffType Type { get; set; } public string? Content { get; set; } }
}
