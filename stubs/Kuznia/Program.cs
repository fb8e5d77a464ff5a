// Zastępczy serwer Kuźni C1 (serwisu klanu), którego tu nie ma. Tylko endpointy wołane przez aplikację;
// stan w pamięci, startowy z seed.json (token, członkowie CP, postacie właściciela tokenu).
// Start: dotnet run --project stubs/Kuznia -- --urls http://127.0.0.1:5080
using System.Text.Json;

var seed = JsonSerializer.Deserialize<Seed>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!;
var sessions = new Dictionary<Guid, SessionReport>();
var inventory = new Dictionary<string, List<Item>>();
var gate = new object();

var app = WebApplication.Create(args);
app.Use(async (context, next) =>
{
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}");
    if (context.Request.Headers.Authorization != "Bearer " + seed.Token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsync("Nieprawidłowy token API.");
        return;
    }
    await next();
});

app.MapGet("/api/members", () => seed.Members);
app.MapGet("/api/characters", () => seed.Characters);
app.MapPost("/api/members/time", (SessionReport report) =>
{
    lock (gate) sessions[report.SessionId] = report;
    Console.WriteLine($"Sesja {report.SessionId} „{report.Name}” {report.StartUtc:O} → {report.EndUtc:O}: " +
        string.Join(", ", report.Seconds.Select(s => $"{s.Key}={s.Value}s")));
    return Results.NoContent();
});
app.MapGet("/api/inventory", () =>
{
    lock (gate) return inventory.Values.SelectMany(items => items).ToList();
});
app.MapPatch("/api/inventory", (InventoryRequest request) => Store(request, replace: false));
app.MapPut("/api/inventory", (InventoryRequest request) => Store(request, replace: true));
app.Run();

IResult Store(InventoryRequest request, bool replace)
{
    if (request.Character is { } character ? !seed.Characters.Contains(character) : seed.Characters.Count > 0)
        return Results.BadRequest($"Nieznana postać: {request.Character ?? "(brak)"}.");
    var key = request.Character ?? "";
    lock (gate)
    {
        var held = inventory.TryGetValue(key, out var list) && !replace ? list : [];
        held.RemoveAll(item => request.Items.Any(sent => sent.Name == item.Name && sent.Variant == item.Variant));
        held.AddRange(request.Items);
        inventory[key] = held;
        return Results.Ok(new { count = held.Count });
    }
}

record Seed(string Token, List<string> Members, List<string> Characters);
record SessionReport(Guid SessionId, string Name, DateTime StartUtc, DateTime EndUtc, Dictionary<string, int> Seconds);
record Item(string Name, string Variant, long Quantity);
record InventoryRequest(string? Character, List<Item> Items);
