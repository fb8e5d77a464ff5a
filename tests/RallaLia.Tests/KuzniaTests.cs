/*
 * Starts the Kuźnia server from the stubs/Kuznia build folder as a child process on a port the OS
 * picks, and reads the real address from its console output. xUnit shares one server instance
 * across all tests in KuzniaTests through the class fixture, so the server's in-memory sessions
 * and inventory persist between those tests. The tests drive the real Kuznia client and
 * PartyOutbox against it.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using RallaLia.Warehouse;
using Xunit;

namespace RallaLia.Tests;

/// <summary>The stand-in Kuźnia server (stubs/Kuznia) on a free loopback port, as its own process.</summary>
public sealed class KuzniaServer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _log = [];

    public string Url { get; }
    public string Token { get; }

    public KuzniaServer()
    {
        // The test project's references build the stub, so its dll and seed.json are already in
        // this folder. The token is read from the same seed file the server loads.
        var folder = BuildOutput.Of("stubs/Kuznia", "net10.0");
        var seed = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "seed.json")));
        Token = seed.RootElement.GetProperty("token").GetString()!;
        // Port 0 lets the server bind any free loopback port, which avoids clashes between runs.
        _process = Process.Start(new ProcessStartInfo("dotnet", ["KuzniaStub.dll", "--urls", "http://127.0.0.1:0"])
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
        })!;
        const string listening = "Now listening on: ";
        var address = new TaskCompletionSource<string>();
        _process.OutputDataReceived += (_, e) =>
        {
            // Every line is kept so that a startup timeout can show what the server printed. The
            // lock is needed because output events arrive on another thread than the one reading
            // Log. At end of stream e.Data is null and is stored as an empty line.
            lock (_log) _log.Add(e.Data ?? "");
            if (e.Data?.IndexOf(listening) is >= 0 and var at)
                address.TrySetResult(e.Data[(at + listening.Length)..].Trim());
        };
        _process.BeginOutputReadLine();
        // Blocks the constructor for up to 30 s, because no test can run without the address.
        if (!address.Task.Wait(TimeSpan.FromSeconds(30)))
            throw new TimeoutException("The Kuźnia stand-in did not start:\n" + Log);
        // Kuznia treats the configured URL as the inventory endpoint and resolves /api/members and
        // the others relative to it. The fixture therefore hands out that form.
        Url = address.Task.Result + "/api/inventory";
    }

    public string Log
    {
        get { lock (_log) return string.Join("\n", _log); }
    }

    public void Dispose()
    {
        // Waiting after Kill makes sure the process and its port are released before the handle is
        // disposed.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

public class KuzniaTests(KuzniaServer server) : IClassFixture<KuzniaServer>
{
    [Fact]
    public async Task Members_AreFetchedAndAWrongTokenIsRefusedReadably()
    {
        Assert.Equal(["Ralla", "Lia", "Drama", "Kowal"], await Kuznia.GetMembersAsync(server.Url, server.Token));
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => Kuznia.GetMembersAsync(server.Url, "kz_wrong"));
        // SendAsync puts the status code into the exception message, and the server answers 401 to
        // any token not taken from its seed.
        Assert.Contains("401", refused.Message);
        // An endpoint typed without http:// is refused as a bad URL, which the windows report instead of crashing.
        await Assert.ThrowsAsync<UriFormatException>(() => Kuznia.GetMembersAsync(server.Url.Replace("http://127.0.0.1", "localhost"), server.Token));
    }

    [Fact]
    public async Task OutboxFlush_SendsEveryReportOrKeepsThemWhenRefused()
    {
        var path = Path.Combine(Path.GetTempPath(), $"outbox_{Guid.NewGuid():N}.json");
        var outbox = PartyOutbox.Load(path);
        var start = new DateTime(2026, 12, 1, 20, 0, 0, DateTimeKind.Utc);
        var first = new PartySessionReport(Guid.NewGuid(), "Raid", start, start.AddHours(1), new() { ["Ralla"] = 3600 });
        outbox.Put(first);
        outbox.Put(first with { SessionId = Guid.NewGuid(), Seconds = new() { ["Lia"] = 60 } });

        // The first POST fails, which aborts FlushAsync before any report is removed. Both reports
        // therefore remain in the file on disk.
        await Assert.ThrowsAsync<HttpRequestException>(() => outbox.FlushAsync(server.Url, "kz_wrong"));
        Assert.Equal(2, PartyOutbox.Load(path).Count);

        // This time each report is posted in order, and each removal is written at once, leaving
        // an empty list on disk.
        Assert.Equal(2, await outbox.FlushAsync(server.Url, server.Token));
        Assert.Equal(0, PartyOutbox.Load(path).Count);
        // The server prints every received session as its id followed by the quoted name. That log
        // line shows the first report arrived.
        Assert.Contains($"{first.SessionId} „Raid”", server.Log);
        File.Delete(path);
    }

    [Fact]
    public async Task Inventory_UpdateKeepsUnsentItemsAndReplaceDropsThem()
    {
        var characters = await Kuznia.GetCharactersAsync(server.Url, server.Token);
        Assert.Equal(["Ralla", "RallaBank"], characters);
        // The last character, RallaBank, receives every inventory request in this test.
        var character = characters[^1];
        await Kuznia.ReplaceInventoryAsync(server.Url, server.Token, character, [new("Adena", "", 10), new("Iron Ore", "", 3)]);
        await Kuznia.UpdateInventoryAsync(server.Url, server.Token, character, [new("Adena", "", 99), new("Forgotten Blade", "+3", 1)]);
        // Replace left Adena 10 and Iron Ore 3. Update replaced Adena with 99 and added Forgotten
        // Blade +3, and kept the unsent Iron Ore: 3 items in all.
        Assert.Equal(3, await Kuznia.CountInventoryAsync(server.Url, server.Token));

        await Kuznia.ReplaceInventoryAsync(server.Url, server.Token, character, [new("Adena", "", 5)]);
        // Replace drops everything not sent, leaving Adena alone.
        Assert.Equal(1, await Kuznia.CountInventoryAsync(server.Url, server.Token));
    }
}
