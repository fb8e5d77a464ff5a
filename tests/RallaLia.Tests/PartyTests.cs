/*
 * Drives the party path end to end on a drawn panel: OCR reading, nick stabilizing, roster
 * matching, presence timing and the session report. It then tests each piece on its own:
 * stabilizer, matcher, nick cleanup, outbox, roster, CSV export and settings. Parallel test runs
 * are off for the whole assembly. The roster and settings tests save through PartyRoster and
 * SettingsStore to their own fixed paths rather than temporary files.
 */
using RallaLia.Ocr;
using RallaLia.Settings;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RallaLia.Tests;

public class PartyTests
{
    private static readonly DateTime T0 = new(2026, 12, 1, 20, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task PartyScan_TimesRosterMembersSeenOnThePanel()
    {
        using var frame = Frames.PartyPanel("Ralla", "Kowal", "Obcy");
        var result = await PartyReader.ReadAsync(frame, null, new NameBoundsStabilizer(), 2);
        var stable = new NickStabilizer().Update(result.Nicks, 3);
        // NormalizeMany maps each stable reading to a roster nick or null. "Obcy" is not on the
        // roster and OfType drops its null. Lia is on the roster but absent from the panel, so she
        // never appears.
        var present = NickMatcher.NormalizeMany(stable, ["Ralla", "Kowal", "Lia"]).OfType<string>().ToList();
        Assert.Equal(["Ralla", "Kowal"], present);

        // A 15 s grace: Kowal, last seen at 10 s, is expected to be counted from 10 to 20 s but
        // not from 20 to 30 s. That gives him 20 s against Ralla's 30 s.
        var tracker = new PartyTimeTracker { PresenceGracePeriod = TimeSpan.FromSeconds(15) };
        tracker.Start(T0);
        tracker.Tick(present, T0); // the first scan right after Start
        tracker.Tick(present, T0.AddSeconds(10));
        tracker.Tick(["Ralla"], T0.AddSeconds(20)); // Kowal gone: counted while in grace, then not
        tracker.Stop(T0.AddSeconds(30));
        var id = Guid.NewGuid();
        var report = PartySessionReport.FromTracker(tracker, id, "Oblężenie", T0, T0.AddSeconds(30));
        Assert.Equal(new Dictionary<string, int> { ["Ralla"] = 30, ["Kowal"] = 20 }, report.Seconds);

        // Starting a second session keeps the running totals, so Ralla's 10 more seconds make 40
        // while Kowal stays at 20.
        tracker.Start(T0.AddSeconds(100));
        tracker.Tick(["Ralla"], T0.AddSeconds(100));
        tracker.Tick(["Ralla"], T0.AddSeconds(110));
        tracker.Stop(T0.AddSeconds(110));
        Assert.Equal(TimeSpan.FromSeconds(40), tracker.GetTotal("Ralla"));
        Assert.Equal(TimeSpan.FromSeconds(20), tracker.GetTotal("Kowal"));
        // FromTracker reads SessionTimes and keeps only positive seconds. Kowal has no time in the
        // second session, so only Ralla is reported.
        Assert.Equal(["Ralla"], PartySessionReport.FromTracker(tracker, id, "", T0, T0).Seconds.Keys);
    }

    [Fact]
    public void NickStabilizer_ChangesANickOnlyAfterRepeatedReadings()
    {
        var stabilizer = new NickStabilizer();
        Assert.Equal(["Ralla"], stabilizer.Update(["Ralla"], 2));
        // With a count of 2, one "Rala" reading does not replace "Ralla"; a second one in a row
        // does. A vanished nick (null) is likewise held for one reading before the slot clears.
        Assert.Equal(["Ralla"], stabilizer.Update(["Rala"], 2));
        Assert.Equal(["Rala"], stabilizer.Update(["Rala"], 2));
        Assert.Equal(["Rala"], stabilizer.Update([null], 2));
        Assert.Equal([null], stabilizer.Update([null], 2));
    }

    [Fact]
    public void NickMatcher_MapsOcrTyposToTheRosterButNotTiesOrStrangers()
    {
        string[] roster = ["Ralla", "Kowal", "Kowel"];
        Assert.Equal("Ralla", NickMatcher.NormalizeToRoster("Ra11a", roster));
        Assert.Equal("Kowal", NickMatcher.NormalizeToRoster("KOWAL", roster));
        // "Ra11a" reaches Ralla and "KOWAL" matches regardless of case. "Kowol" is one letter from
        // both Kowal and Kowel, so the tie gives null. "Zbigniew" is too far from every roster
        // nick.
        Assert.Null(NickMatcher.NormalizeToRoster("Kowol", roster));
        Assert.Null(NickMatcher.NormalizeToRoster("Zbigniew", roster));
    }

    /// <summary>
    /// Expected cleanup: a leading digit and surrounding brackets or punctuation are stripped. Two
    /// words, a two-letter name and digits only all give null.
    /// </summary>
    [Theory]
    [InlineData("3Ralla", "Ralla")]
    [InlineData("[Ralla].", "Ralla")]
    [InlineData("Ralla Kowal", null)]
    [InlineData("Ra", null)]
    [InlineData("1234", null)]
    public void NormalizeNick_KeepsOneValidNick(string raw, string? expected) =>
        Assert.Equal(expected, NickOcr.NormalizeNick(raw));

    [Fact]
    public void Outbox_ReplacesACheckpointOfTheSameSessionAndKeepsItOnDisk()
    {
        var path = Path.Combine(Path.GetTempPath(), $"outbox_{Guid.NewGuid():N}.json");
        var outbox = PartyOutbox.Load(path);
        var id = Guid.NewGuid();
        outbox.Put(new PartySessionReport(id, "A", T0, T0.AddMinutes(1), new() { ["Ralla"] = 60 }));
        // Same SessionId as the previous Put, so this checkpoint replaces it rather than adding
        // one.
        outbox.Put(new PartySessionReport(id, "A", T0, T0.AddMinutes(2), new() { ["Ralla"] = 120 }));
        outbox.Put(new PartySessionReport(Guid.NewGuid(), "B", T0, T0, new() { ["Lia"] = 5 }));

        // Loading the file again, instead of reading outbox.Count, shows that every Put already
        // wrote to disk: 2 sessions, not 3.
        var reloaded = PartyOutbox.Load(path);
        Assert.Equal(2, reloaded.Count);
        File.Delete(path);
    }

    [Fact]
    public void Roster_ReplaceMergeSaveAndLoad()
    {
        var roster = new PartyRoster();
        // Per the expected list, "ralla" and "KOWAL" count as duplicates of the first spelling and
        // are dropped. "x" and "dwa nicki" are dropped too.
        roster.Replace(["Ralla", "ralla", "x", "Kowal"]);
        roster.Merge(["KOWAL", "Lia", "dwa nicki"]);
        roster.Save();
        Assert.Equal(["Ralla", "Kowal", "Lia"], PartyRoster.Load().Nicks);
        // Replace discards the earlier nicks entirely, and the next Save overwrites the file.
        roster.Replace(["Drama"]);
        roster.Save();
        Assert.Equal(["Drama"], PartyRoster.Load().Nicks);
    }

    [Fact]
    public void CpTimesCsv_RoundsTotalsToWholeMinutes()
    {
        var tracker = new PartyTimeTracker();
        tracker.Start(T0);
        tracker.Tick(["Ralla", "Kowal"], T0);
        tracker.Tick(["Ralla", "Kowal"], T0.AddSeconds(30));
        // Kowal has 30 s, i.e. 0.5 min, which rounds away from zero to 1. Ralla's 119 s is 1.98
        // min and gives 2. Lia was never seen and writes 0.
        tracker.Tick(["Ralla"], T0.AddSeconds(119)); // Kowal past the grace: 30 s, half a minute
        tracker.Stop(T0.AddSeconds(119));
        var path = Path.GetTempFileName();
        CpTimesCsvExporter.WriteFile(path, ["Ralla", "Kowal", "Lia"], tracker, T0, T0.AddSeconds(119));
        Assert.Equal(
            "nick,minutes,start_utc,end_utc\n" +
            "Ralla,2,2026-12-01T20:00:00Z,2026-12-01T20:01:59Z\n" +
            "Kowal,1,2026-12-01T20:00:00Z,2026-12-01T20:01:59Z\n" +
            "Lia,0,2026-12-01T20:00:00Z,2026-12-01T20:01:59Z\n",
            File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void Settings_SaveAndLoad()
    {
        var settings = new AppSettings { IntervalSeconds = 2.5m, PresenceGraceSeconds = 30 };
        settings.PartyRegion.Width = 300;
        settings.Kuznia.Token = "kz_abc";
        settings.Warehouse.ConfirmFrames = 4;
        // Saves to the real settings path rather than a temporary one, which is why the file is
        // deleted at the end.
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal((2.5m, 30, 300, "kz_abc", 4),
            (loaded.IntervalSeconds, loaded.PresenceGraceSeconds, loaded.PartyRegion.Width, loaded.Kuznia.Token, loaded.Warehouse.ConfirmFrames));
        File.Delete(SettingsStore.SettingsPath);
    }
}
