using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RallaLia.Warehouse;

/// <summary>Pozycja magazynu w Kuźni: nazwa z C1, wariant (np. +3) i ilość.</summary>
public sealed record KuzniaItem(string Name, string Variant, long Quantity);

/// <summary>Co pójdzie do Kuźni, a co zostaje pominięte (brak w mapie Kuźni).</summary>
public sealed record KuzniaPayload(List<KuzniaItem> Items, List<WarehouseEntry> Skipped);

/// <summary>Przedmiot znany Kuźni: ID z katalogu Interlude i nazwa, jaką nadaje mu Kuźnia (C1).</summary>
public sealed record KuzniaMapItem(int Id, string Name);

/// <summary>
/// Klient API Kuźni C1. Skonfigurowany URL to endpoint magazynu (…/api/inventory);
/// pozostałe endpointy leżą obok niego pod tym samym /api/. Każde żądanie niesie token (Bearer).
/// </summary>
public static class Kuznia
{
    /// <summary>
    /// One HttpClient is shared by all calls. The 15 s timeout surfaces as TaskCanceledException,
    /// which the windows catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string MapPath => Path.Combine(WarehouseCatalog.SeedDirectory, "kuznia_c1.json");

    public static string InventoryUrl(string url) =>
        new Uri(url.Trim().TrimEnd('/')) is { Scheme: "http" or "https" } uri
            ? uri.ToString()
            : throw new UriFormatException("Endpoint Kuźni musi zaczynać się od http:// lub https://.");

    public static async Task<IReadOnlyList<string>> GetMembersAsync(string url, string token) =>
        await GetAsync<List<string>>(url, token, "members");

    public static async Task<IReadOnlyList<string>> GetCharactersAsync(string url, string token) =>
        await GetAsync<List<string>>(url, token, "characters");

    public static async Task<int> CountInventoryAsync(string url, string token) =>
        (await GetAsync<List<KuzniaItem>>(url, token, "inventory")).Count;

    /// <summary>Ustawia ilości wysłanych przedmiotów postaci; reszta jej magazynu zostaje.</summary>
    public static Task UpdateInventoryAsync(string url, string token, string? character, IReadOnlyList<KuzniaItem> items) =>
        SendAsync(HttpMethod.Patch, url, token, "inventory", new { character, items });

    /// <summary>Magazyn postaci staje się dokładnie listą wysłanych przedmiotów.</summary>
    public static Task ReplaceInventoryAsync(string url, string token, string? character, IReadOnlyList<KuzniaItem> items) =>
        SendAsync(HttpMethod.Put, url, token, "inventory", new { character, items });

    /// <summary>Raport sesji CP (POST /api/members/time); ten sam sessionId zastępuje poprzedni.</summary>
    public static Task PostSessionAsync(string url, string token, PartySessionReport report) =>
        SendAsync(HttpMethod.Post, url, token, "members/time", report);

    /// <summary>
    /// Throws if the map file is missing, and throws InvalidDataException if its JSON is the
    /// literal null.
    /// </summary>
    public static IReadOnlyList<KuzniaMapItem> LoadMap() =>
        JsonSerializer.Deserialize<List<KuzniaMapItem>>(File.ReadAllText(MapPath), WarehouseCatalog.JsonOptions)
        ?? throw new InvalidDataException("Nie można odczytać mapy przedmiotów Kuźni.");

    /// <summary>Dopisuje nazwy z C1 jako aliasy przedmiotów katalogu; zwraca ID przedmiotów znanych Kuźni.</summary>
    public static IReadOnlySet<int> AddC1Aliases(List<WarehouseItem> items)
    {
        var map = LoadMap();
        foreach (var known in map)
        {
            var item = items.FirstOrDefault(i => i.Id == known.Id);
            var name = WarehouseCatalog.Normalize(known.Name);
            // Skips IDs absent from the catalogue and names that already match after
            // normalisation, so repeated calls add no duplicate aliases.
            if (item is null || new[] { item.Name }.Concat(item.Aliases ?? []).Any(n => WarehouseCatalog.Normalize(n) == name))
                continue;
            (item.Aliases ??= []).Add(known.Name);
        }
        // All map IDs are returned, including those with no item in the list.
        return map.Select(m => m.Id).ToHashSet();
    }

    public static KuzniaPayload BuildPayload(IEnumerable<WarehouseEntry> entries, IReadOnlyList<KuzniaMapItem> map)
    {
        // ToDictionary throws ArgumentException if the map file repeats an Id.
        var names = map.ToDictionary(m => m.Id, m => m.Name);
        var payload = new KuzniaPayload([], []);
        // Each entry becomes its own item, so one ItemId with several variants yields several
        // items.
        foreach (var entry in entries)
        {
            if (names.TryGetValue(entry.ItemId, out var name))
                payload.Items.Add(new KuzniaItem(name, entry.Variant, entry.Quantity));
            else
                payload.Skipped.Add(entry);
        }
        return payload;
    }

    private static async Task<T> GetAsync<T>(string url, string token, string endpoint) =>
        JsonSerializer.Deserialize<T>(await SendAsync(HttpMethod.Get, url, token, endpoint), WarehouseCatalog.JsonOptions)!;

    /// <summary>Wysyła żądanie i zwraca treść odpowiedzi; status błędu kończy się wyjątkiem z czytelnym opisem.</summary>
    private static async Task<string> SendAsync(HttpMethod method, string url, string token, string endpoint, object? body = null)
    {
        // The base has no trailing slash, so resolving replaces its last segment:
        // ".../api/inventory" plus "members/time" gives ".../api/members/time".
        using var request = new HttpRequestMessage(method, new Uri(new Uri(InventoryUrl(url)), endpoint));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: WarehouseCatalog.JsonOptions);
        using var response = await Http.SendAsync(request);
        // The body is read before the status check so that error text can go into the exception
        // message.
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"Kuźnia odpowiedziała {(int)response.StatusCode} ({response.ReasonPhrase}){(string.IsNullOrWhiteSpace(text) ? "" : ": " + text.Trim())}",
                null, response.StatusCode);
        return text;
    }
}
