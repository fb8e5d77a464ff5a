/*
 * Tests warehouse tooltip reading. A drawn tooltip is read by WarehouseReader, must be seen twice
 * by WarehouseStabilizer before the inventory accepts it, and then goes through a saved file to
 * CSV. Other tests cover catalog matching, title parsing, the timing of rejection feedback and
 * building the Kuźnia payload. The hand-made Catalog holds one duplicate name and some
 * near-duplicates to force ambiguous matches. Two tests load the full catalog instead.
 */
using RallaLia.Warehouse;
using Xunit;

namespace RallaLia.Tests;

public class WarehouseTests
{
    /// <summary>
    /// 9001 and 9002 share one name. Boots, Gloves and Glovex differ by one letter, so a typo can
    /// sit at equal distance from two of them.
    /// </summary>
    private static readonly WarehouseCatalog Catalog = new(
    [
        new WarehouseItem { Id = 57, Name = "Adena" },
        new WarehouseItem { Id = 1463, Name = "Soulshot: D-grade", Grade = "D" },
        new WarehouseItem { Id = 6364, Name = "Forgotten Blade", Grade = "S", Type = "weapon" },
        new WarehouseItem { Id = 9001, Name = "Sealed Tallum Helmet" },
        new WarehouseItem { Id = 9002, Name = "Sealed Tallum Helmet" },
        new WarehouseItem { Id = 9003, Name = "Sealed Tallum Boots" },
        new WarehouseItem { Id = 9004, Name = "Sealed Tallum Gloves" },
        new WarehouseItem { Id = 9005, Name = "Sealed Tallum Glovex" },
    ]);

    [Fact]
    public void WarehouseScan_ConfirmedTooltipIsSavedAndExported()
    {
        using var frame = Frames.Tooltip("Adena (1,234,567)");
        var catalog = WarehouseCatalog.Load();
        var stabilizer = new WarehouseStabilizer();
        var inventory = new WarehouseInventory();
        var read = WarehouseReader.Read(frame, catalog);
        // The first observation only starts the count. The second equal one, with a count of 2,
        // returns the confirmed reading.
        Assert.Null(stabilizer.Observe(read.Observation, 2));
        var confirmed = stabilizer.Observe(WarehouseReader.Read(frame, catalog).Observation, 2);
        Assert.NotNull(confirmed);
        Assert.True(inventory.Apply(confirmed, new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc)));
        // Applying the same item, variant and quantity again reports no change even at a later
        // time, so the stored time remains the first one.
        Assert.False(inventory.Apply(confirmed, DateTime.UtcNow));

        var path = Path.Combine(Path.GetTempPath(), $"inventory_{Guid.NewGuid():N}.json");
        inventory.Save(path);
        // The quantity 1,234,567 is stored as 1234567. Name and variant are quoted, the empty
        // variant as "".
        Assert.Equal(
            "item_id,name,variant,quantity,confirmed_utc\r\n" +
            "57,\"Adena\",\"\",1234567,2026-12-01T00:00:00.0000000Z" + Environment.NewLine,
            WarehouseInventory.Load(path).ToCsv());
        File.Delete(path);
    }

    [Fact]
    public void Match_ExactApproximateAmbiguousAndUnknown()
    {
        // Case and doubled spaces still count as exact, while one missing letter gives an
        // approximate match.
        Assert.Equal((6364, false), Outcome(Catalog.Match("forgotten  blade")));
        Assert.Equal((6364, true), Outcome(Catalog.Match("Forgoten Blade")));
        // Two items share this exact name, so no item is chosen. "Glovez" is one letter from both
        // Gloves and Glovex, and also gives none.
        Assert.Equal((0, false), Outcome(Catalog.Match("Sealed Tallum Helmet")));
        Assert.Equal((0, false), Outcome(Catalog.Match("Sealed Tallum Glovez")));
        Assert.Equal((0, false), Outcome(Catalog.Match("Dragon Slayer")));
        // Only one letter differs from the D-grade soulshot, yet no match is accepted.
        Assert.Equal((0, false), Outcome(Catalog.Match("Soulshot: C-grade")));

        // Items in the preferred set break the Helmet tie in favour of 9002.
        var preferred = new WarehouseCatalog(Catalog.Items, new HashSet<int> { 9002 });
        Assert.Equal((9002, false), Outcome(preferred.Match("Sealed Tallum Helmet")));
    }

    /// <summary>
    /// Folds a match into (id, approximate), with 0 standing for no item.
    /// </summary>
    private static (int, bool) Outcome(ItemMatch match) => (match.Item?.Id ?? 0, match.Approximate);

    /// <summary>
    /// A title without an amount counts as quantity 1, and a leading +3 becomes the variant.
    /// "1,23,4" is refused for its grouping. The reason is compared by prefix, so the Polish text
    /// may go on after it.
    /// </summary>
    [Theory]
    [InlineData("Soulshot: D-grade (1,500)", 1463, 1500L, "", "Dokładne")]
    [InlineData("Soulshot: D-grade (2 000) [D]", 1463, 2000L, "", "Dokładne")]
    [InlineData("+3 Forgotten Blade", 6364, 1L, "+3", "Dokładne")]
    [InlineData("Forgotten Blade [S]", 6364, 1L, "", "Dokładne")]
    [InlineData("Adena (1,23,4)", 0, 0L, "", "Niepewna lub zbyt duża ilość")]
    [InlineData("Soulshot: D-grade (100) [C]", 0, 0L, "", "Oznaczenie grade nie pasuje")]
    [InlineData("Forgotten Blade [A]", 0, 0L, "", "Nieznana nazwa")]
    [InlineData("Adena (", 0, 0L, "", "Nieczytelna ilość")]
    public void ParseTitle_ReadsAmountEnchantAndGradeOrRejects(string title, int id, long quantity, string variant, string reason)
    {
        var (observation, why) = WarehouseReader.ParseTitle(title, Catalog);
        Assert.Equal((id, quantity, variant),
            (observation?.Item.Id ?? 0, observation?.Quantity ?? 0, observation?.Variant ?? ""));
        Assert.StartsWith(reason, why);
    }

    [Fact]
    public void Feedback_AnnouncesARejectionOncePerBurst()
    {
        var feedback = new WarehouseFeedback();
        WarehouseReadResult Rejected(string raw) => new(null, raw, null, "Nieznana nazwa");
        // The first rejection is announced at once. The same raw text stays silent even 5 s later.
        // A different text 1 s after the announcement stays silent too, while one 1.6 s after it
        // is announced.
        Assert.Equal(WarehouseFeedbackKind.Rejected, feedback.Observe(Rejected("Adna"), false, false, 0));
        Assert.Equal(WarehouseFeedbackKind.None, feedback.Observe(Rejected("Adna"), false, false, 5000));
        Assert.Equal(WarehouseFeedbackKind.None, feedback.Observe(Rejected("Adenn"), false, false, 1000));
        Assert.Equal(WarehouseFeedbackKind.Rejected, feedback.Observe(Rejected("Adeen"), false, false, 1600));
        // With the first flag true the result is Saved, even though the read itself was rejected.
        Assert.Equal(WarehouseFeedbackKind.Saved, feedback.Observe(Rejected("Adeen"), true, false, 1700));
        // An empty raw text with another reason produces no feedback.
        Assert.Equal(WarehouseFeedbackKind.None, feedback.Observe(new(null, "", null, "Najedź"), false, false, 9000));
    }

    [Fact]
    public void KuzniaPayload_SendsOnlyMappedItemsUnderTheirC1Names()
    {
        var items = WarehouseCatalog.Load().Items.ToList();
        // AddC1Aliases adds the C1 names from the Kuźnia map as aliases. This lets "D-Grade
        // Soulshot" match item 1463, and the returned set holds every mapped ID, Adena's 57 among
        // them.
        var known = Kuznia.AddC1Aliases(items);
        Assert.Contains(57, known);
        Assert.Equal(1463, new WarehouseCatalog(items, known).Match("D-Grade Soulshot").Item?.Id);

        var now = DateTime.UtcNow;
        // 1463 is in the map and goes out under its C1 name. 1870 (Coal) is not in the map, so it
        // ends in Skipped instead of being sent.
        var payload = Kuznia.BuildPayload(
            [new WarehouseEntry(1463, "Soulshot: D-grade", 500, "", now), new WarehouseEntry(1870, "Coal", 3, "", now)],
            Kuznia.LoadMap());
        Assert.Equal([new KuzniaItem("D-Grade Soulshot", "", 500)], payload.Items);
        Assert.Equal(["Coal"], payload.Skipped.Select(e => e.Name));
    }
}
