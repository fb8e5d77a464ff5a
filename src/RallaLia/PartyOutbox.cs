using System.Text.Json;
using RallaLia.Warehouse;

namespace RallaLia;

/// <summary>Raport jednej sesji CP dla Kuźni: sekundy obecności każdego nicka.</summary>
public sealed record PartySessionReport(Guid SessionId, string Name, DateTime StartUtc, DateTime EndUtc, Dictionary<string, int> Seconds)
{
    /// <summary>
    /// Seconds are truncated, and nicks below one second are left out. The session keys already use
    /// the same case-insensitive comparer, so ToDictionary cannot hit a duplicate key.
    /// </summary>
    public static PartySessionReport FromTracker(PartyTimeTracker tracker, Guid sessionId, string name, DateTime startUtc, DateTime endUtc) =>
        new(sessionId, name, startUtc, endUtc, tracker.SessionTimes
            .Select(p => (Nick: p.Key, Seconds: (int)p.Value.TotalSeconds))
            .Where(p => p.Seconds > 0)
            .ToDictionary(p => p.Nick, p => p.Seconds, StringComparer.OrdinalIgnoreCase));
}

/// <summary>
/// Sesje CP czekające na wysłanie do Kuźni (data/party_outbox.json). Każda zmiana od razu na dysku,
/// więc niewysłany czas nie przepada przy zamknięciu aplikacji.
/// </summary>
public sealed class PartyOutbox
{
    private readonly string _path;
    private readonly List<PartySessionReport> _pending;

    private PartyOutbox(string path, List<PartySessionReport> pending)
    {
        _path = path;
        _pending = pending;
    }

    public static string DefaultPath => Path.Combine(AppPaths.DataDirectory, "party_outbox.json");

    public int Count => _pending.Count;

    /// <summary>
    /// A missing file or a JSON null gives an empty outbox. Malformed JSON throws from the
    /// deserializer.
    /// </summary>
    public static PartyOutbox Load(string path) =>
        new(path, File.Exists(path)
            ? JsonSerializer.Deserialize<List<PartySessionReport>>(File.ReadAllText(path), WarehouseCatalog.JsonOptions) ?? []
            : []);

    /// <summary>Dodaje sesję albo zastępuje wcześniejszy checkpoint tej samej sesji (SessionId).</summary>
    public void Put(PartySessionReport report)
    {
        // Matching by SessionId lets a running session be checkpointed repeatedly without piling
        // up copies.
        var index = _pending.FindIndex(r => r.SessionId == report.SessionId);
        if (index >= 0)
            _pending[index] = report;
        else
            _pending.Add(report);
        WarehouseStorage.WriteAtomic(_path, _pending);
    }

    /// <summary>Wysyła sesje po kolei; pierwsza porażka przerywa (reszta zostaje). Zwraca liczbę wysłanych.</summary>
    public async Task<int> FlushAsync(string url, string token)
    {
        var sent = 0;
        // Iterates over a copy because reports are removed inside the loop. A throwing
        // PostSessionAsync propagates and leaves that report and the ones after it queued.
        foreach (var report in _pending.ToList())
        {
            await Kuznia.PostSessionAsync(url, token, report);
            _pending.Remove(report);
            // Saving after each successful post keeps delivered reports out of the file, even if a
            // later post fails or the app exits.
            WarehouseStorage.WriteAtomic(_path, _pending);
            sent++;
        }
        return sent;
    }
}
