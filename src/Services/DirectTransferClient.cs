using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using TSentinelVault.Models;

namespace TSentinelVault.Services;

/// <summary>
/// Client of the transfer relay beside the licensing API: the receiver registers its contact card
/// for a one-time code, the sender fetches the card by that code and uploads .tshare packages the
/// relay cannot open, and the receiver takes them once.
/// </summary>
public sealed class DirectTransferClient
{
    public const long MaxPackageBytes = 20 * 1024 * 1024;
    private static readonly HttpClient SharedHttp = new();
    private readonly HttpClient _http;

    public DirectTransferClient(HttpMessageHandler? handler = null) => _http = handler is null ? SharedHttp : new HttpClient(handler);

    /// <summary>Returns the code in the ABCD-EFGH form; the relay keeps it for 30 minutes.</summary>
    public async Task<string> RegisterAsync(BillingOptions options, ShareContact card)
    {
        using var response = await _http.PostAsJsonAsync(Address(options, "v1/transfers"), card);
        EnsureSuccess(response);
        return (await response.Content.ReadFromJsonAsync<Registration>())!.Code;
    }

    public async Task<ShareContact> GetContactAsync(BillingOptions options, string code)
    {
        using var response = await _http.GetAsync(Address(options, $"v1/transfers/{NormalizeCode(code)}/contact"));
        EnsureSuccess(response);
        return RecipientShareService.ParseContact(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A code takes one upload, so the packages of several files go up together as one zip. The
    /// limit is checked on the files before the zip is built in memory, then on the zip itself.
    /// </summary>
    public async Task UploadAsync(BillingOptions options, string code, IReadOnlyList<string> packagePaths)
    {
        var tooLarge = new InvalidOperationException("แพ็กเกจเข้ารหัสต้องมีขนาดไม่เกิน 20 MB");
        if (packagePaths.Sum(path => new FileInfo(path).Length) > MaxPackageBytes) throw tooLarge;
        using var bundle = new MemoryStream();
        using (var zip = new ZipArchive(bundle, ZipArchiveMode.Create, leaveOpen: true))
            for (var index = 0; index < packagePaths.Count; index++)
                zip.CreateEntryFromFile(packagePaths[index], $"{index + 1}.tshare", CompressionLevel.NoCompression);
        if (bundle.Length > MaxPackageBytes) throw tooLarge;
        using var response = await _http.PutAsync(Address(options, $"v1/transfers/{NormalizeCode(code)}/package"), new ByteArrayContent(bundle.ToArray()));
        EnsureSuccess(response);
    }

    /// <summary>
    /// Null while nothing has been sent. The packages are written through TempFileService; the
    /// caller imports and deletes them. The relay deletes its copy once this answer is given.
    /// </summary>
    public async Task<IReadOnlyList<string>?> ReceiveAsync(BillingOptions options, string code)
    {
        using var response = await _http.GetAsync(Address(options, $"v1/transfers/{NormalizeCode(code)}/package"));
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        EnsureSuccess(response);
        using var zip = new ZipArchive(new MemoryStream(await response.Content.ReadAsByteArrayAsync()));
        var paths = new List<string>();
        foreach (var entry in zip.Entries)
        {
            var path = TempFileService.CreatePath(entry.Name);
            entry.ExtractToFile(path);
            paths.Add(path);
        }
        return paths;
    }

    private static Uri Address(BillingOptions options, string path)
    {
        if (string.IsNullOrWhiteSpace(options.ApiBaseUrl)) throw new InvalidOperationException("ยังไม่ได้กำหนด Licensing API ใน billing.json จึงยังรับ–ส่งด้วยรหัสไม่ได้");
        return new Uri(new Uri(options.ApiBaseUrl.TrimEnd('/') + "/"), path);
    }

    /// <summary>Accepts the code typed with or without the dash, in any case.</summary>
    private static string NormalizeCode(string code)
    {
        var letters = new string(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (letters.Length != 8) throw new ArgumentException("รหัสต้องมี 8 ตัวอักษร เช่น ABCD-EFGH");
        return letters[..4] + "-" + letters[4..];
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        throw response.StatusCode switch
        {
            HttpStatusCode.NotFound => new InvalidOperationException("ไม่พบรหัสนี้ หรือรหัสหมดอายุแล้ว"),
            HttpStatusCode.Conflict => new InvalidOperationException("รหัสนี้มีไฟล์ส่งมาแล้ว"),
            HttpStatusCode.RequestEntityTooLarge => new InvalidOperationException("แพ็กเกจเข้ารหัสต้องมีขนาดไม่เกิน 20 MB"),
            _ => new HttpRequestException($"เซิร์ฟเวอร์รับ–ส่งไฟล์ตอบกลับผิดพลาด ({(int)response.StatusCode})")
        };
    }

    private sealed record Registration(string Code);
}
