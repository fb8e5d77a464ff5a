/*
 * Debounces OCR nick readings per party slot so that one misread frame cannot change a displayed
 * nick. Update keeps one SlotTrack per index, grows or trims the list to the current slot count,
 * and feeds each reading to its track. A slot with no confirmed nick accepts its first reading at
 * once, but replacing or clearing a confirmed nick needs confirmFrames consecutive matching
 * frames.
 */
using System;
using System.Collections.Generic;

namespace RallaLia;

/// <summary>
/// Zatwierdza nick slotu dopiero wtedy, gdy ten sam odczyt powtórzy się w kolejnych klatkach.
/// </summary>
public sealed class NickStabilizer
{
    private sealed class SlotTrack
    {
        private string? _pending;
        private int _pendingCount;
        private int _emptyCount;

        public string? Confirmed { get; private set; }

        public string? Observe(string? reading, int confirmFrames)
        {
            if (string.IsNullOrWhiteSpace(reading))
            {
                if (++_emptyCount >= confirmFrames)
                    Confirmed = null;
                _pending = null;
                _pendingCount = 0;
                return Confirmed;
            }

            _emptyCount = 0;

            // A reading equal to the confirmed nick throws away any half-built replacement, so
            // alternating frames A, B, A, B never confirm B.
            if (string.Equals(reading, Confirmed, StringComparison.Ordinal))
            {
                _pending = null;
                _pendingCount = 0;
                return Confirmed;
            }

            if (Confirmed is null)
            {
                Confirmed = reading;
                _pending = null;
                _pendingCount = 0;
                return Confirmed;
            }

            if (string.Equals(reading, _pending, StringComparison.Ordinal))
                _pendingCount++;
            else
            {
                _pending = reading;
                _pendingCount = 1;
            }

            // With confirmFrames 2 and "Ala" confirmed, the readings "Ola", "Ola" switch to "Ola"
            // on the second frame, while "Ola", "Ela" keep "Ala".
            if (_pendingCount >= confirmFrames)
            {
                Confirmed = _pending;
                _pending = null;
                _pendingCount = 0;
            }

            return Confirmed;
        }
    }

    private readonly List<SlotTrack> _tracks = new();

    public IReadOnlyList<string?> Update(IReadOnlyList<string?> readings, int confirmFrames)
    {
        // Values below 1 become 1, so every new reading or single blank frame then takes effect
        // immediately.
        confirmFrames = Math.Max(1, confirmFrames);

        while (_tracks.Count < readings.Count)
            _tracks.Add(new SlotTrack());

        if (_tracks.Count > readings.Count)
            _tracks.RemoveRange(readings.Count, _tracks.Count - readings.Count);

        var stabilized = new string?[readings.Count];
        for (var i = 0; i < readings.Count; i++)
            stabilized[i] = _tracks[i].Observe(readings[i], confirmFrames);

        return stabilized;
    }

    public void Reset() => _tracks.Clear();
}
