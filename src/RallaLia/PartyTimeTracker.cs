/*
 * Accumulates per-nick presence time from successive roster snapshots. Start opens a session and
 * clears the per-session state. Each Tick adds the time since the previous tick to the session
 * clock and to every nick that is visible now or was last seen less than the grace period ago.
 * Stop runs a final empty tick and folds the session times into cumulative totals. _lastSeenUtc
 * drives the grace: entries are refreshed for visible nicks and pruned once grace expires, after
 * which a nick stops accruing but keeps the time already counted.
 */
namespace RallaLia;

/// <summary>
/// Naliczanie czasu obecności gracza na party na podstawie kolejnych odczytów rosteru.
///
/// PARTY: jeśli nick znika z ekranu (DC / zerwanie), licznik liczy się dalej — usunięcie z party zatrzymuje go.
/// Sekundy wyświetlane są od 00, ale wartość nie resetuje się przy zaniku: ostatni licznik zostaje do usunięcia z listy.
/// Dodatkowa grace nieobecności: <see cref="PresenceGracePeriod"/> (domyślnie 1 min).
/// </summary>
public sealed class PartyTimeTracker
{
    /// <summary>
    /// Per-nick time in the current session, cleared by Start; keys ignore case, so "Abc" and "abc"
    /// count as one nick.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _session = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Totals from stopped sessions; never cleared.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _cumulative = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only nicks that are visible or still in grace; once a nick is missing from here, it no
    /// longer accrues time.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastSeenUtc = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced by each tick's visible set, not merged.
    /// </summary>
    private HashSet<string> _present = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null while inactive; Tick measures its delta from this value.
    /// </summary>
    private DateTime? _lastTickUtc;
    private DateTime? _sessionStartedUtc;
    private DateTime? _measurementStartedUtc;
    private DateTime? _lastStopUtc;
    private TimeSpan _sessionElapsed;
    private TimeSpan _cumulativeSessionElapsed;
    /// <summary>
    /// Default grace is 60 s.
    /// </summary>
    private TimeSpan _presenceGracePeriod = TimeSpan.FromSeconds(60);
    private bool _active;

    /// <summary>
    /// Ile ciągłej nieobecności nadal liczy się jako obecność (domyślnie 1 min).
    /// </summary>
    public TimeSpan PresenceGracePeriod
    {
        get => _presenceGracePeriod;
        // Negative values become zero; with zero grace a nick accrues only on ticks where it is
        // visible.
        set => _presenceGracePeriod = value < TimeSpan.Zero ? TimeSpan.Zero : value;
    }

    public bool IsActive => _active;
    public TimeSpan SessionElapsed => _sessionElapsed;
    /// <summary>Suma czasu sesji z zakończonych wcześniej sesji (bez bieżącej).</summary>
    public TimeSpan CumulativeSessionElapsed => _cumulativeSessionElapsed;
    public IReadOnlyDictionary<string, TimeSpan> SessionTimes => _session;
    public IReadOnlyDictionary<string, TimeSpan> CumulativeTimes => _cumulative;

    /// <summary>Start pierwszego pomiaru czasu (od włączenia Party). Nie resetuje się przy kolejnych Start.</summary>
    public DateTime? MeasurementStartedUtc => _measurementStartedUtc;

    public DateTime? LastSessionStartedUtc { get; private set; }
    public DateTime? LastStopUtc => _lastStopUtc;

    /// <summary>UTC do liczenia absencji: aktywna sesja → teraz; po stopie → <see cref="LastStopUtc"/> lub teraz.</summary>
    public DateTime GetMeasurementEndedUtc(DateTime utcNow) =>
        _active ? utcNow : _lastStopUtc ?? utcNow;

    /// <summary>Czas z zakończonych sesji plus bieżąca sesja = łączny czas na evencie.</summary>
    public TimeSpan GetTotal(string nick)
    {
        var total = GetCumulative(nick);
        if (_active)
        {
            total += GetSession(nick);
        }

        return total;
    }

    public void Start(DateTime utcNow)
    {
        if (_active)
        {
            // Restarting an active tracker first commits the running session, so no time is lost.
            Stop(utcNow);
        }

        // Only the first Start sets this.
        _measurementStartedUtc ??= utcNow;

        _session.Clear();
        _present.Clear();
        _lastSeenUtc.Clear();
        _sessionElapsed = TimeSpan.Zero;
        _sessionStartedUtc = utcNow;
        LastSessionStartedUtc = utcNow;
        _lastTickUtc = utcNow;
        _active = true;
    }

    /// <param name="presentRosterNicks">Nicki faktycznie widoczne na ekranie party.</param>
    public void Tick(IEnumerable<string> presentRosterNicks, DateTime utcNow)
    {
        // A Tick outside an active session does nothing.
        if (!_active || _lastTickUtc is not { } lastTick)
        {
            return;
        }

        var delta = utcNow - lastTick;
        // If the clock goes backwards, nothing is credited for that tick.
        if (delta < TimeSpan.Zero)
        {
            delta = TimeSpan.Zero;
        }

        var presentSet = new HashSet<string>(
            presentRosterNicks.Where(n => !string.IsNullOrWhiteSpace(n)),
            StringComparer.OrdinalIgnoreCase);

        // Accrual iterates _lastSeenUtc before it is refreshed, so a nick first seen on this tick
        // starts earning on the next one. Example: A is seen at t=0 and t=2 and gets 2 s.
        if (delta > TimeSpan.Zero)
        {
            _sessionElapsed += delta;

            foreach (var (nick, seenUtc) in _lastSeenUtc)
            {
                var widoczny = presentSet.Contains(nick);
                // Strict comparison with a whole-interval credit: if A was last seen at 10 s with
                // a 60 s grace, a tick at 50 s credits the interval, but a tick at 70 s credits
                // nothing, not even the part before 70.
                var wGraceNieobecnosci = utcNow - seenUtc < PresenceGracePeriod;

                // Liczy: (1) DC / zerwanie połączenia — licznik biegnie co sekundę, w tym klatki bez OCR,
                //        (2) dłuższy bug OCR — grace nieobecności (domyślnie 1 min).
                // Nie liczy: usunięcie z party — grace wygasa, licznik zostaje na ostatniej wartości (bez resetu).
                if (widoczny || wGraceNieobecnosci)
                {
                    AddSession(nick, delta);
                }
            }
        }

        foreach (var nick in presentSet)
        {
            _lastSeenUtc[nick] = utcNow;
        }

        _present = presentSet;
        // Pruning runs after _present is replaced because it uses the new set to keep visible
        // nicks.
        PruneExpiredLastSeen(utcNow);
        _lastTickUtc = utcNow;
    }

    public void Stop(DateTime utcNow)
    {
        if (!_active)
        {
            return;
        }

        // The empty roster credits the last interval only through grace, so nicks seen at the last
        // tick still get it if the gap is shorter than the grace.
        Tick([], utcNow);
        // Commit must happen before the state is cleared.
        CommitSessionToCumulative();
        _active = false;
        _lastTickUtc = null;
        _sessionStartedUtc = null;
        _lastStopUtc = utcNow;
        _present.Clear();
        _lastSeenUtc.Clear();
    }

    public TimeSpan GetSession(string nick) =>
        _session.TryGetValue(nick, out var value) ? value : TimeSpan.Zero;

    public TimeSpan GetCumulative(string nick) =>
        _cumulative.TryGetValue(nick, out var value) ? value : TimeSpan.Zero;

    /// <summary>
    /// Returns false when inactive, the nick is blank or visible, or grace has expired. Example:
    /// with a 60 s grace and the nick last seen 45 s ago, remaining is 15 s.
    /// </summary>
    public bool TryGetGraceRemaining(string nick, DateTime utcNow, out TimeSpan remaining)
    {
        remaining = TimeSpan.Zero;
        if (!_active || string.IsNullOrWhiteSpace(nick))
        {
            return false;
        }

        if (_present.Contains(nick))
        {
            return false;
        }

        if (!_lastSeenUtc.TryGetValue(nick, out var lastSeenUtc))
        {
            return false;
        }

        var sinceLastSeen = utcNow - lastSeenUtc;
        if (sinceLastSeen < TimeSpan.Zero)
        {
            sinceLastSeen = TimeSpan.Zero;
        }

        if (sinceLastSeen >= PresenceGracePeriod)
        {
            return false;
        }

        remaining = PresenceGracePeriod - sinceLastSeen;
        return remaining > TimeSpan.Zero;
    }

    /// <summary>
    /// Same rules as TryGetGraceRemaining, applied to every tracked nick; the list is only
    /// allocated once there is a match.
    /// </summary>
    public IReadOnlyList<(string Nick, TimeSpan Remaining)> GetGraceStates(DateTime utcNow)
    {
        if (!_active || _lastSeenUtc.Count == 0)
        {
            return [];
        }

        List<(string Nick, TimeSpan Remaining)>? states = null;

        foreach (var (nick, lastSeenUtc) in _lastSeenUtc)
        {
            if (_present.Contains(nick))
            {
                continue;
            }

            var sinceLastSeen = utcNow - lastSeenUtc;
            if (sinceLastSeen < TimeSpan.Zero)
            {
                sinceLastSeen = TimeSpan.Zero;
            }

            if (sinceLastSeen >= PresenceGracePeriod)
            {
                continue;
            }

            var remaining = PresenceGracePeriod - sinceLastSeen;
            if (remaining <= TimeSpan.Zero)
            {
                continue;
            }

            (states ??= []).Add((nick, remaining));
        }

        return states ?? [];
    }

    /// <summary>
    /// Seeds zero entries so roster nicks appear in SessionTimes and CumulativeTimes before they
    /// accrue; TryAdd keeps existing values, and commit skips these zero sessions.
    /// </summary>
    public void EnsureRoster(IEnumerable<string> roster)
    {
        foreach (var nick in roster)
        {
            if (string.IsNullOrWhiteSpace(nick))
            {
                continue;
            }

            _session.TryAdd(nick, TimeSpan.Zero);
            _cumulative.TryAdd(nick, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Examples: 3725 s gives "01:02:05" and 125 s gives "02:05"; hours come from TotalHours, so
    /// they keep going past 24.
    /// </summary>
    public static string Format(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";

    /// <summary>
    /// Expired keys are collected first and removed afterwards, because a Dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private void PruneExpiredLastSeen(DateTime utcNow)
    {
        if (_lastSeenUtc.Count == 0)
        {
            return;
        }

        List<string>? expired = null;
        foreach (var (nick, seenUtc) in _lastSeenUtc)
        {
            if (!_present.Contains(nick) && utcNow - seenUtc >= PresenceGracePeriod)
            {
                (expired ??= []).Add(nick);
            }
        }

        if (expired is null)
        {
            return;
        }

        foreach (var nick in expired)
        {
            _lastSeenUtc.Remove(nick);
        }
    }

    private void AddSession(string nick, TimeSpan delta)
    {
        if (_session.TryGetValue(nick, out var current))
        {
            _session[nick] = current + delta;
        }
        else
        {
            _session[nick] = delta;
        }
    }

    /// <summary>
    /// Zero session entries, such as those seeded by EnsureRoster, are skipped; the session clock
    /// is added to the cumulative clock on every commit.
    /// </summary>
    private void CommitSessionToCumulative()
    {
        foreach (var (nick, session) in _session)
        {
            if (session <= TimeSpan.Zero)
            {
                continue;
            }

            if (_cumulative.TryGetValue(nick, out var current))
            {
                _cumulative[nick] = current + session;
            }
            else
            {
                _cumulative[nick] = session;
            }
        }

        _cumulativeSessionElapsed += _sessionElapsed;
    }
}
