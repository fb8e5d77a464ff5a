/*
 * Holds the party's member nicks as an ordered list, normalized and unique ignoring case, and
 * stores them as JSON with a camelCase "members" array. Load returns an empty roster when the file
 * is missing, has no members or cannot be read. Replace and Merge both go through AddUnique and
 * differ only in whether the list is cleared first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RallaLia.Ocr;

namespace RallaLia;

public sealed class PartyRoster
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly List<string> _nicks = new();
    public IReadOnlyList<string> Nicks => _nicks;

    public static string FilePath => AppPaths.PartyCpPath;

    public static string? NormalizeMember(string? raw) => NickOcr.NormalizeNick(raw);

    private sealed class PartyCpFile
    {
        public List<string> Members { get; set; } = new();
    }

    public void Replace(IEnumerable<string> nicks)
    {
        _nicks.Clear();
        AddUnique(nicks);
    }

    public void Merge(IEnumerable<string> nicks) => AddUnique(nicks);

    public void Save()
    {
        // Save overwrites the whole file with the current list.
        Directory.CreateDirectory(AppPaths.DataDirectory);
        var file = new PartyCpFile { Members = _nicks.ToList() };
        var json = JsonSerializer.Serialize(file, JsonOptions);
        File.WriteAllText(FilePath, json);
    }

    public static PartyRoster Load()
    {
        var roster = new PartyRoster();
        try
        {
            var path = AppPaths.ResolveConfigFile(FilePath, "party_cp.json");
            if (!File.Exists(path))
                return roster;

            var json = File.ReadAllText(path);
            var file = JsonSerializer.Deserialize<PartyCpFile>(json, JsonOptions);
            if (file?.Members is { Count: > 0 } members)
                roster.Replace(members);
        }
        catch
        {
            // Uszkodzony plik: pusty roster.
        }

        return roster;
    }

    /// <summary>
    /// The first spelling seen wins: a later nick that differs only in case is skipped, and nicks
    /// that normalize to null are dropped.
    /// </summary>
    private void AddUnique(IEnumerable<string> nicks)
    {
        foreach (var raw in nicks)
        {
            var nick = NormalizeMember(raw);
            if (nick is null)
                continue;
            if (_nicks.Exists(n => string.Equals(n, nick, StringComparison.OrdinalIgnoreCase)))
                continue;
            _nicks.Add(nick);
        }
    }
}
