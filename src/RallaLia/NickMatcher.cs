/*
 * Maps a nick read by OCR onto a roster entry. An exact case-insensitive match wins outright.
 * Otherwise the entry with the smallest edit distance within a length-based tolerance is chosen,
 * and a tie between different entries gives null rather than a guess. NormalizeMany keeps input
 * positions so results line up with slots.
 */
using System;
using System.Collections.Generic;

namespace RallaLia;

public static class NickMatcher
{
    public static string? NormalizeToRoster(string? ocrNick, IReadOnlyList<string> roster)
    {
        if (string.IsNullOrWhiteSpace(ocrNick) || roster.Count == 0)
            return null;

        var trimmed = ocrNick.Trim();
        string? best = null;
        var bestDistance = int.MaxValue;
        // Set when another distinct entry reaches the current best distance, and cleared when a
        // strictly closer entry turns up later; entries that differ only in case never count as a
        // tie.
        var bestTied = false;

        foreach (var member in roster)
        {
            if (string.IsNullOrWhiteSpace(member))
                continue;
            var candidate = member.Trim();
            if (string.Equals(trimmed, candidate, StringComparison.OrdinalIgnoreCase))
                return candidate;

            var distance = Levenshtein(trimmed, candidate, StringComparison.OrdinalIgnoreCase);
            // Tolerance comes from the roster entry's length, not the OCR text's: an 8-character
            // entry allows 2 (ceil 1.6 is raised to the minimum), a 14-character one allows 3.
            var maxAllowed = MaxAllowedDistance(candidate.Length);
            if (distance > maxAllowed)
                continue;

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
                bestTied = false;
            }
            else if (distance == bestDistance && best is not null &&
                     !string.Equals(best, candidate, StringComparison.OrdinalIgnoreCase))
            {
                bestTied = true;
            }
        }

        return bestTied ? null : best;
    }

    public static IReadOnlyList<string?> NormalizeMany(
        IReadOnlyList<string?> ocrNicks,
        IReadOnlyList<string> roster)
    {
        var results = new string?[ocrNicks.Count];
        for (var i = 0; i < ocrNicks.Count; i++)
            results[i] = NormalizeToRoster(ocrNicks[i], roster);
        return results;
    }

    /// <summary>
    /// Dopuszczalna liczba literówek OCR w nicku (proporcjonalna do długości, minimum 2).
    /// </summary>
    public static int MaxAllowedDistance(int length) =>
        Math.Max(2, (int)Math.Ceiling(length * 0.2));

    /// <summary>
    /// Dynamic-programming edit distance where d[i, j] is the cost of turning the first i chars of
    /// a into the first j chars of b, so d[n, m] is the result; "Kasia" vs "kasja" under
    /// OrdinalIgnoreCase gives 1.
    /// </summary>
    public static int Levenshtein(string a, string b, StringComparison comparison)
    {
        var n = a.Length;
        var m = b.Length;
        if (n == 0) return m;
        if (m == 0) return n;

        var d = new int[n + 1, m + 1];
        for (var i = 0; i <= n; i++)
            d[i, 0] = i;
        for (var j = 0; j <= m; j++)
            d[0, j] = j;

        for (var i = 1; i <= n; i++)
        {
            for (var j = 1; j <= m; j++)
            {
                // Compares one character of each string with the given comparison, which is what
                // makes the distance case-insensitive.
                var cost = string.Compare(a, i - 1, b, j - 1, 1, comparison) != 0 ? 1 : 0;
                d[i, j] = Math.Min(
                    Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                    d[i - 1, j - 1] + cost);
            }
        }

        return d[n, m];
    }
}
