/*
 * Runs the billing, advertising, update and licence clients against a small HTTP server that each
 * test starts on a loopback port. Each server answers through a callback given the request URL and
 * body, so a test can check what was sent and can change the reply between calls by reassigning a
 * captured variable. The update tests point the program at that server by writing update.json
 * beside the test binaries. The licence test uses a freshly created profile and licences whose
 * signature is blank.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault.Tests;

/// <summary>
/// The online clients as the windows call them, against a loopback server each test starts.
/// </summary>
public class BillingTests
{
    /// <summary>
    /// One random profile id is shared by the tests in this class; the checkout test looks for its
    /// text in the request body.
    /// </summary>
    private static readonly Guid ProfileId = Guid.NewGuid();

    [Fact]
    public async Task PriceIsLoadedForTheConfiguredPriceCode()
    {
        // Only the product path built from PriceCode "pro-yearly" gets the price, and every other
        // path gets 404, so the test passes only if the client asks for that exact path.
        using var server = new LoopbackServer((url, _) => url.AbsolutePath == "/v1/products/pro-yearly"
            ? (200, """{"annualPriceDisplay":"฿990 / ปี","advertisementFeedUrl":null}""")
            : (404, ""));
        var product = await new BillingClient().GetProductAsync(Options(server));
        Assert.Equal("฿990 / ปี", product!.AnnualPriceDisplay);
    }

    [Fact]
    public async Task CheckoutReturnsTheStoreAddressForThisProfile()
    {
        var request = "";
        using var server = new LoopbackServer((_, body) =>
        {
            request = body;
            return (200, """{"url":"https://store.example/checkout/abc"}""");
        });
        var checkout = await new BillingClient().CreateCheckoutSessionAsync(Options(server), ProfileId, "yearly");
        Assert.Equal(new Uri("https://store.example/checkout/abc"), checkout);
        Assert.Contains(ProfileId.ToString(), request);
    }

    [Fact]
    public async Task UnpaidRefreshKeepsThePollWaitingAndApiCodesReachTheCaller()
    {
        // The lambda reads this variable on each request, so the assignment below changes the
        // server's next reply.
        var answer = (402, """{"error":"payment_required"}""");
        using var server = new LoopbackServer((_, _) => answer);
        var billing = new BillingClient();
        await Assert.ThrowsAsync<InvalidOperationException>(() => billing.RefreshLicenseAsync(Options(server), ProfileId));

        answer = (409, """{"error":"activation_limit","message":"ใช้ครบจำนวนเครื่องแล้ว"}""");
        // The "error" field of a non-402 reply becomes ErrorCode on the thrown exception.
        var error = await Assert.ThrowsAsync<LicensingApiException>(() => billing.RefreshLicenseAsync(Options(server), ProfileId));
        Assert.Equal("activation_limit", error.ErrorCode);
    }

    [Fact]
    public async Task AdsOutsideTheirTimeWindowAreLeftOut()
    {
        var now = DateTime.UtcNow;
        // "later" starts a minute after now and "over" ends exactly at now, so an end time equal
        // to now already counts as past; an ad with no times at all is kept.
        var feed = JsonSerializer.Serialize(new object[]
        {
            new { id = "always" },
            new { id = "now", startsUtc = now.AddDays(-1), endsUtc = now.AddDays(1) },
            new { id = "later", startsUtc = now.AddMinutes(1) },
            new { id = "over", endsUtc = now }
        });
        using var server = new LoopbackServer((_, _) => (200, feed));
        using var advertising = new AdvertisementService();
        var ads = await advertising.LoadAsync(Options(server), new ProductConfiguration(null, server.Address), now);
        Assert.Equal(["always", "now"], ads.Select(ad => ad.Id));
    }

    [Fact]
    public async Task OnlyAReleaseNewerThanTheProgramIsOffered()
    {
        var current = Version.Parse(ApplicationUpdateService.CurrentVersionText);
        var released = current;
        // The size and hash in this feed do not matter, because only the version is compared here.
        using var server = new LoopbackServer((url, _) => (200, Release(released, 1, "00", url)));
        UseUpdateFeed(server.Address);
        using var updates = new ApplicationUpdateService();
        Assert.Null(await updates.CheckAsync());

        // One build above the running version is enough, and the same service instance now returns
        // it.
        released = new Version(current.Major, current.Minor, current.Build + 1);
        var update = await updates.CheckAsync();
        Assert.Equal(released, update!.Release.Version);
    }

    [Fact]
    public async Task DownloadWhoseSizeOrHashDiffersFailsVerification()
    {
        TestData.UseFreshDataHome();
        const string installer = "stand-in installer";
        var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(installer)));
        // The installer text is ASCII, so its character count equals its byte count and the
        // advertised size matches the download.
        using var server = new LoopbackServer((url, _) => url.AbsolutePath == "/setup.cmd"
            ? (200, installer)
            : (200, Release(new Version(99, 0, 0), installer.Length, sha256, new Uri(url, "/setup.cmd"))));
        UseUpdateFeed(server.Address);
        using var updates = new ApplicationUpdateService();
        var update = (await updates.CheckAsync())!;
        var path = await updates.DownloadAsync(update, new Progress<UpdateDownloadProgress>(), CancellationToken.None);

        Assert.True(await updates.VerifyFileAsync(path, update.Release, CancellationToken.None));
        // A hash or a size that differs from the downloaded file each makes verification fail on
        // its own.
        Assert.False(await updates.VerifyFileAsync(path, update.Release with { Sha256 = new string('0', 64) }, CancellationToken.None));
        Assert.False(await updates.VerifyFileAsync(path, update.Release with { SizeBytes = installer.Length + 1 }, CancellationToken.None));
    }

    [Fact]
    public async Task WithoutAValidLicenceEveryProFeatureStaysLocked()
    {
        var (_, created, session) = await TestData.CreateUnlockedAsync();
        var profileId = created.Profile.Id;
        var entitlements = new EntitlementService();
        AssertLocked(session.Entitlement);

        // An unsigned licence, for this profile or another, is refused and not stored; what
        // LoginWindow.CanAddProfileAsync reads afterwards is still the one-profile Free plan.
        foreach (var owner in new[] { profileId, Guid.NewGuid() })
        {
            // Any exception type passes, for a licence naming this profile and for one naming
            // another.
            await Assert.ThrowsAnyAsync<Exception>(() => entitlements.StoreAndValidateAsync(Unsigned(owner), profileId));
            AssertLocked(await entitlements.LoadAsync(profileId));
        }

        // A licence put into the cache by hand is checked again when it is loaded.
        var cached = Path.Combine(AppPaths.ProductRoot, "licenses", $"{profileId:N}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // This writes the licence file straight into the cache file named after the profile id,
        // bypassing StoreAndValidateAsync.
        File.WriteAllText(cached, JsonSerializer.Serialize(Unsigned(profileId)));
        AssertLocked(await entitlements.LoadAsync(profileId));

        // An expired plan stops new Pro work even while the session stays open.
        AssertLocked(new EntitlementContext { Plan = PlanTier.Pro, ExpiresUtc = DateTime.UtcNow.AddSeconds(-1) });
    }

    /// <summary>
    /// Locked means not Pro and Has returns false for every value of ProFeature.
    /// </summary>
    private static void AssertLocked(EntitlementContext entitlement)
    {
        Assert.False(entitlement.IsPro);
        Assert.All(Enum.GetValues<ProFeature>(), feature => Assert.False(entitlement.Has(feature)));
    }

    private static SignedLicense Unsigned(Guid owner)
    {
        var payload = JsonSerializer.Serialize(new { profileId = owner, plan = "Pro", expiresUtc = DateTime.UtcNow.AddYears(1) });
        // The payload is base64 JSON for a year-long Pro plan; the signature is 64 zero bytes, so
        // it cannot verify.
        return new SignedLicense(Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)), Convert.ToBase64String(new byte[64]));
    }

    /// <summary>
    /// These options send every client call to the loopback server; the price code matches the path
    /// the price test answers.
    /// </summary>
    private static BillingOptions Options(LoopbackServer server) => new()
    {
        ApiBaseUrl = server.Address.AbsoluteUri,
        PriceCode = "pro-yearly",
        Advertising = new AdvertisingOptions { Enabled = true }
    };

    private static string Release(Version version, long size, string sha256, Uri download) => JsonSerializer.Serialize(new
    {
        version = version.ToString(),
        sizeBytes = size,
        sha256,
        publishedUtc = DateTime.UtcNow,
        downloadUrl = download
    });

    // update.json beside the program is the only way to name the feed; the test project ships none.
    private static void UseUpdateFeed(Uri feed) =>
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update.json"), JsonSerializer.Serialize(new { feedUrl = feed }));

    /// <summary>An HTTP server on a free loopback port answering every request with respond(url, body).</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public LoopbackServer(Func<Uri, string, (int Status, string Body)> respond)
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            _listener.Prefixes.Add(Address.AbsoluteUri);
            _listener.Start();
            // The request loop runs on a background task that is not awaited and stops looping
            // once Dispose closes the listener.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    // The whole request body is read as text before respond is called, and its
                    // reply is written back as UTF-8.
                    var (status, body) = respond(context.Request.Url!, await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    context.Response.Close();
                }
            });
        }

        public Uri Address { get; }

        public void Dispose() => _listener.Close();
    }
}
