// Stand-in for the online services the program calls, for trying it locally: the licensing and
// payment API (price, checkout session, licence refresh), the Free plan's ad feed and the update
// feed. Every licence refresh is answered "not paid"; it never issues a licence and holds no key.
// Start: dotnet run --project stubs/OnlineServices --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var data = Path.Combine(app.Environment.ContentRootPath, "data");
var installer = Path.Combine(data, "TSentinelVaultSetup.cmd");
var adCounts = new ConcurrentDictionary<string, int>();
string Root(HttpRequest request) => $"{request.Scheme}://{request.Host}";

app.MapGet("/v1/products/{priceCode}", (string priceCode, HttpRequest request) => new
{
    annualPriceDisplay = "฿990 / ปี (ราคาทดสอบ)",
    advertisementFeedUrl = Root(request) + "/v1/ads"
});

// The address is on the store host InAppCheckoutWindow accepts; nothing behind it takes payment.
app.MapPost("/v1/checkout-sessions", () => new { url = $"https://store.example/checkout/{Guid.NewGuid():N}" });

app.MapPost("/v1/licenses/refresh", () => Results.Json(
    new { error = "payment_required", message = "ยังไม่พบการชำระเงิน (เซิร์ฟเวอร์จำลอง)" }, statusCode: 402));

// ads.json may carry comments and writes {root} for this server's own address.
app.MapGet("/v1/ads", (HttpRequest request) => Results.Content(
    JsonNode.Parse(File.ReadAllText(Path.Combine(data, "ads.json")).Replace("{root}", Root(request)),
        documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.ToJsonString(),
    "application/json"));
app.MapGet("/v1/ads/ad.png", () => Results.File(Path.Combine(data, "ad.png"), "image/png"));
app.MapGet("/v1/ad-events/{id}/{kind}", (string id, string kind) =>
{
    adCounts.AddOrUpdate($"{id}/{kind}", 1, (_, count) => count + 1);
    return Results.NoContent();
});
app.MapGet("/v1/ad-events", () => adCounts);

// The size and SHA-256 come from the shipped file, so the program's check passes on it.
app.MapGet("/v1/updates/latest", (HttpRequest request) =>
{
    var bytes = File.ReadAllBytes(installer);
    return new
    {
        version = "1.0.1",
        releaseNotes = "รุ่นทดสอบจากเซิร์ฟเวอร์จำลอง",
        sizeBytes = bytes.Length,
        sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
        publishedUtc = File.GetLastWriteTimeUtc(installer),
        required = false,
        downloadUrl = Root(request) + "/v1/updates/TSentinelVaultSetup.cmd"
    };
});
app.MapGet("/v1/updates/TSentinelVaultSetup.cmd", () => Results.File(installer, "application/octet-stream"));

// Transfer relay: the receiver's card waits under a one-time code for 30 minutes; one package may
// be uploaded to it, and the first download takes the package away, so later checks find nothing.
// Only memory holds them, and the packages are .tshare files the relay cannot open.
var transfers = new ConcurrentDictionary<string, Transfer>();
const long MaxTransferBytes = 20 * 1024 * 1024;
Transfer? FindTransfer(string code)
{
    foreach (var expired in transfers.Where(pair => pair.Value.ExpiresUtc <= DateTime.UtcNow)) transfers.TryRemove(expired.Key, out _);
    return transfers.TryGetValue(code.ToUpperInvariant(), out var transfer) ? transfer : null;
}

app.MapPost("/v1/transfers", (JsonElement card) =>
{
    const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    string code;
    do code = RandomNumberGenerator.GetString(alphabet, 4) + "-" + RandomNumberGenerator.GetString(alphabet, 4);
    while (!transfers.TryAdd(code, new Transfer(card.GetRawText(), DateTime.UtcNow.AddMinutes(30))));
    return Results.Ok(new { code, expiresUtc = transfers[code].ExpiresUtc });
});

app.MapGet("/v1/transfers/{code}/contact", (string code) =>
    FindTransfer(code) is { } transfer ? Results.Content(transfer.Card, "application/json") : Results.NotFound());

app.MapPut("/v1/transfers/{code}/package", async (string code, HttpRequest request) =>
{
    if (FindTransfer(code) is not { } transfer) return Results.NotFound();
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    if (body.Length > MaxTransferBytes) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
    lock (transfer)
    {
        if (transfer.Uploaded) return Results.Conflict();
        (transfer.Uploaded, transfer.Package) = (true, body.ToArray());
    }
    return Results.NoContent();
});

app.MapGet("/v1/transfers/{code}/package", (string code) =>
{
    if (FindTransfer(code) is not { } transfer) return Results.NotFound();
    byte[]? package;
    lock (transfer) (package, transfer.Package) = (transfer.Package, null);
    return package is null ? Results.NoContent() : Results.File(package, "application/octet-stream");
});

app.Run();

sealed class Transfer(string card, DateTime expiresUtc)
{
    public string Card { get; } = card;
    public DateTime ExpiresUtc { get; } = expiresUtc;
    public bool Uploaded { get; set; }
    public byte[]? Package { get; set; }
}
