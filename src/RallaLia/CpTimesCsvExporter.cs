/*
 * Writes one CSV row per given nick: the tracker's total rounded to whole minutes, plus the same
 * UTC window on every row.
 */
using System.Globalization;
using System.Text;

namespace RallaLia;

/// <summary>Eksport czasów party CP: nick, pełne minuty (zaokrąglone), okno pomiaru w UTC.</summary>
public static class CpTimesCsvExporter
{
    public static void WriteFile(string path, IReadOnlyList<string> nicks, PartyTimeTracker tracker, DateTime startUtc, DateTime endUtc)
    {
        var start = startUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var end = endUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var csv = new StringBuilder("nick,minutes,start_utc,end_utc\n");
        foreach (var nick in nicks)
        {
            // AwayFromZero rounds an exact half minute up: 30 s is 0.5 and gives 1, 89 s gives 1,
            // 90 s gives 2. The default banker's rounding would turn 30 s into 0.
            var minutes = (long)Math.Round(tracker.GetTotal(nick).TotalMinutes, MidpointRounding.AwayFromZero);
            csv.Append(CultureInfo.InvariantCulture, $"{nick},{minutes},{start},{end}\n");
        }
        // UTF8Encoding(false) writes no byte order mark, so the file begins with the header text.
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(false));
    }
}
