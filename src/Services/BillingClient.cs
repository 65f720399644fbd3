using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// Client of the licensing and payment API named in billing.json.
/// </summary>
public sealed class BillingClient
{
    // One client for the process: windows create BillingClient freely, and EntitlementService
    // creates one only to read the settings.
    private static readonly HttpClient Http = new();

    // A missing field or a null where none is allowed fails parsing, so half an answer is never
    // used.
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public async Task<BillingOptions> LoadOptionsAsync()
    {
        // Without the settings file the program runs Free, as with the shipped empty values.
        var path = Path.Combine(AppContext.BaseDirectory, "billing.json");
        if (!File.Exists(path)) return new BillingOptions();
        await using var stream = File.OpenRead(path);
        return await ReadJsonAsync<BillingOptions>(stream, CancellationToken.None);
    }

    /// <summary>Null when billing is not configured; PurchaseWindow then shows the configured price.</summary>
    public async Task<ProductConfiguration?> GetProductAsync(BillingOptions options)
    {
        if (!options.IsConfigured) return null;
        return await SendAsync<ProductConfiguration>(options, HttpMethod.Get, $"v1/products/{Uri.EscapeDataString(options.PriceCode)}", null, CancellationToken.None);
    }

    /// <summary>
    /// The profile's current licence. Until the purchase is paid the API answers 402, raised as
    /// InvalidOperationException so that PurchaseWindow's poll keeps waiting.
    /// </summary>
    public Task<SignedLicense> RefreshLicenseAsync(BillingOptions options, Guid profileId, CancellationToken cancellationToken = default) =>
        SendAsync<SignedLicense>(options, HttpMethod.Post, "v1/licenses/refresh", new { profileId }, cancellationToken);

    public async Task<Uri> CreateCheckoutSessionAsync(BillingOptions options, Guid profileId, string billingPeriod)
    {
        var session = await SendAsync<CheckoutSession>(options, HttpMethod.Post, "v1/checkout-sessions",
            new { profileId, options.PriceCode, billingPeriod }, CancellationToken.None);
        return session.Url;
    }

    private static async Task<T> SendAsync<T>(BillingOptions options, HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        if (!options.IsConfigured) throw new InvalidOperationException("ยังไม่ได้กำหนด Licensing API และ Price Code ใน billing.json");
        using var request = new HttpRequestMessage(method, new Uri(new Uri(options.ApiBaseUrl.TrimEnd('/') + "/"), path));
        if (body != null) request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await Http.SendAsync(request, cancellationToken);
        if (response.StatusCode == HttpStatusCode.PaymentRequired)
            throw new InvalidOperationException("ยังไม่พบการชำระเงินของโปรไฟล์นี้");
        if (!response.IsSuccessStatusCode)
        {
            // An answer with the API's own error code is raised with that code; anything else (a
            // proxy page, a server fault) stays an HTTP failure, which callers treat as transient.
            ApiError? error = null;
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(JsonOptions, cancellationToken); }
            catch (JsonException) { }
            if (!string.IsNullOrEmpty(error?.Error))
                throw new LicensingApiException(error.Error, string.IsNullOrWhiteSpace(error.Message) ? $"Licensing API ปฏิเสธคำขอ ({error.Error})" : error.Message);
            response.EnsureSuccessStatusCode();
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        return await ReadJsonAsync<T>(stream, cancellationToken);
    }

    /// <summary>
    /// Reads JSON, reporting malformed data as InvalidDataException, the type the windows catch.
    /// </summary>
    internal static async Task<T> ReadJsonAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken)
                ?? throw new InvalidDataException("ข้อมูลที่ได้รับว่างเปล่า");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("ข้อมูลที่ได้รับไม่อยู่ในรูปแบบที่ถูกต้อง", ex);
        }
    }

    private sealed record CheckoutSession(Uri Url);

    private sealed record ApiError(string? Error, string? Message);
}
