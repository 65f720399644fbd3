/*
 * Tests sharing between profiles: contact cards, encrypted .tshare packages and a code-based relay
 * transfer. ImportCardAsync exports one profile's card and adds it to another's contacts, and
 * SharePackageAsync uses it to build, in A's session, a package addressed to B. The tests check
 * byte-identical delivery, refusal by a profile that is not the recipient, forged headers and
 * cards, and a transfer through FakeRelay, an in-memory HTTP handler that hands a package out
 * once.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TSentinelVault.Models;
using TSentinelVault.Services;

namespace TSentinelVault.Tests;

public class SharingTests
{
    /// <summary>
    /// xUnit builds a new SharingTests instance for each test, so each test gets its own service.
    /// </summary>
    private readonly RecipientShareService _sharing = new();

    /// <summary>B's card in A's contacts, the way ShareContactsWindow imports it.</summary>
    private async Task<ShareContact> ImportCardAsync(VaultSession from, VaultSession into)
    {
        var card = Path.Combine(TestData.NewFolder(), "card.tscontact");
        await _sharing.ExportOwnContactAsync(from, card);
        var contact = await _sharing.ImportContactAsync(card);
        // Added to the in-memory contacts only; nothing is saved here.
        into.State.ShareContacts.Add(contact);
        return contact;
    }

    /// <summary>A file in A's vault and a .tshare of it made for B.</summary>
    private async Task<(string Source, string Package)> SharePackageAsync(VaultSession a, VaultSession b)
    {
        // Longer than CryptoService.DefaultChunkSize by 77 bytes, so the data does not fit a
        // single default-sized chunk.
        var source = TestData.WriteFile("contract.pdf", CryptoService.DefaultChunkSize + 77);
        var item = await a.Storage.ImportFileAsync(source, null, VaultEncryptionScope.ThisMachine);
        var package = Path.Combine(TestData.NewFolder(), "contract.tshare");
        // B's card is imported into A's contacts first, so that the package can be addressed to
        // B's key.
        await _sharing.CreatePackageAsync(a, item, await ImportCardAsync(b, a), package, null);
        return (source, package);
    }

    [Fact]
    public async Task ExportedCardIsImportedIntoAnotherProfilesContacts()
    {
        var (_, _, a) = await TestData.CreateUnlockedAsync("Alice");
        var (_, _, b) = await TestData.CreateUnlockedAsync("Bob");
        var identity = _sharing.EnsureIdentity(a);
        // A second call returns the same identity object instead of creating a new key pair.
        Assert.Same(identity, _sharing.EnsureIdentity(a));
        // Saved so that A's identity can be read back from stored state at the end.
        await a.Storage.SaveStateAsync(a.State);
        var card = Path.Combine(TestData.NewFolder(), "alice.tscontact");
        await _sharing.ExportOwnContactAsync(a, card);
        // The exported card must carry no privateKey field.
        Assert.Null(JsonNode.Parse(File.ReadAllText(card))!["privateKey"]);

        b.State.ShareContacts.Add(await _sharing.ImportContactAsync(card));
        await b.Storage.SaveStateAsync(b.State);
        var saved = (await b.Storage.LoadStateAsync()).ShareContacts.Single();
        // The contact survives B's save and reload with A's id, name, public key and fingerprint.
        Assert.Equal((a.Profile.Id, "Alice", identity.PublicKey, identity.Fingerprint), (saved.ProfileId, saved.DisplayName, saved.PublicKey, saved.Fingerprint));
        // A's private key is kept in A's own stored state.
        Assert.Equal(identity.PrivateKey, (await a.Storage.LoadStateAsync()).SharingIdentity!.PrivateKey);
    }

    [Fact]
    public async Task SharedItemArrivesByteIdenticalAndLeavesNoPlaintext()
    {
        var (_, _, a) = await TestData.CreateUnlockedAsync("Alice");
        var (_, _, b) = await TestData.CreateUnlockedAsync("Bob");
        var (source, package) = await SharePackageAsync(a, b);

        // Imported into B's first folder, which the next assertion checks.
        var item = await _sharing.ImportPackageAsync(b, package, b.State.Folders[0].Id);
        var exported = Path.Combine(TestData.NewFolder(), item.Name);
        await b.Storage.ExportFileAsync(item, exported);
        Assert.Equal(("contract.pdf", b.State.Folders[0].Id), (item.Name, item.FolderId));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(exported));
        // The per-process temp folder must hold no decrypted copy of the file after import and
        // export.
        var temp = Path.Combine(Path.GetTempPath(), "T-Sentinel Vault", Environment.ProcessId.ToString());
        Assert.Empty(Directory.GetFiles(temp, "contract.pdf", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task PackageForBIsRefusedByAThirdProfileEvenWithItsIdWrittenIn()
    {
        var (_, _, a) = await TestData.CreateUnlockedAsync("Alice");
        var (_, _, b) = await TestData.CreateUnlockedAsync("Bob");
        var (_, _, c) = await TestData.CreateUnlockedAsync("Carol");
        _sharing.EnsureIdentity(c);
        var (_, package) = await SharePackageAsync(a, b);
        // C has an identity but is not the recipient, so the import is refused outright.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _sharing.ImportPackageAsync(c, package, null));

        // Rewriting the recipient does not help: the content key needs B's private key.
        var forged = Path.Combine(TestData.NewFolder(), "forged.tshare");
        var bytes = File.ReadAllBytes(package);
        // Latin-1 maps each byte to one char and back, and both ids are GUID strings of equal
        // length, so only those bytes change.
        var header = Encoding.Latin1.GetString(bytes).Replace(b.Profile.Id.ToString(), c.Profile.Id.ToString());
        File.WriteAllBytes(forged, Encoding.Latin1.GetBytes(header));
        // This failure is InvalidDataException, unlike the InvalidOperationException for a package
        // not addressed to C.
        await Assert.ThrowsAsync<InvalidDataException>(() => _sharing.ImportPackageAsync(c, forged, null));
        // Neither attempt left an encrypted blob in C's vault.
        Assert.Empty(Directory.GetFiles(Path.Combine(c.Profile.VaultPath, ".tsvault"), "*.tsvlt"));
    }

    [Fact]
    public async Task CardWhoseFingerprintDoesNotMatchItsKeyIsRefused()
    {
        var (_, _, a) = await TestData.CreateUnlockedAsync("Alice");
        var (_, _, b) = await TestData.CreateUnlockedAsync("Bob");
        var card = Path.Combine(TestData.NewFolder(), "card.tscontact");
        await _sharing.ExportOwnContactAsync(a, card);
        // Someone swaps in their own key but keeps Alice's fingerprint.
        var json = JsonNode.Parse(File.ReadAllText(card))!;
        json["publicKey"] = _sharing.EnsureIdentity(b).PublicKey;
        File.WriteAllText(card, json.ToJsonString());
        await Assert.ThrowsAsync<InvalidDataException>(() => _sharing.ImportContactAsync(card));
    }

    [Fact]
    public async Task TransferByCodeDeliversOnce()
    {
        var (_, _, sender) = await TestData.CreateUnlockedAsync("PC");
        var (_, _, receiver) = await TestData.CreateUnlockedAsync("Phone");
        var relay = new FakeRelay();
        var client = new DirectTransferClient(relay);
        // FakeRelay compares only request paths, which it expects under /api/v1, so the base
        // address ends in /api.
        var options = new BillingOptions { ApiBaseUrl = "http://relay.test/api" };

        // The receiver registers its own card and gets the fixed code that FakeRelay answers with.
        var code = await client.RegisterAsync(options, _sharing.OwnCard(receiver));
        // Nothing has been uploaded yet; FakeRelay answers 204 and receiving returns null.
        Assert.Null(await client.ReceiveAsync(options, code));
        // The code is given in lower case with a space, yet FakeRelay answers only its exact path,
        // so the client must send it in the registered form.
        var contact = await client.GetContactAsync(options, "abcd efgh");
        // The fetched card carries the receiver's fingerprint, so the package is made for the
        // receiver's key.
        Assert.Equal(receiver.State.SharingIdentity!.Fingerprint, contact.Fingerprint);
        var item = await sender.Storage.ImportFileAsync(TestData.WriteFile("photo.jpg", 3000), null, VaultEncryptionScope.ThisMachine);
        var package = TempFileService.CreatePath("photo.tshare");
        await _sharing.CreatePackageAsync(sender, item, contact, package, null);
        await client.UploadAsync(options, code, [package]);
        // The local package is deleted after upload; the receiver gets its own downloaded copy.
        TempFileService.TryDelete(package);

        // One package was uploaded, so exactly one downloaded file path comes back.
        var received = Assert.Single((await client.ReceiveAsync(options, code))!);
        Assert.Equal("photo.jpg", (await _sharing.ImportPackageAsync(receiver, received, null)).Name);
        TempFileService.TryDelete(received);
        // FakeRelay cleared the package on the first download, so a second receive gets null.
        Assert.Null(await client.ReceiveAsync(options, code));
    }

    [Fact]
    public async Task OversizedPackageIsRefusedBeforeUpload()
    {
        var relay = new FakeRelay();
        // One byte over DirectTransferClient.MaxPackageBytes.
        var package = TestData.WriteFile("big.tshare", (int)DirectTransferClient.MaxPackageBytes + 1);
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new DirectTransferClient(relay).UploadAsync(new BillingOptions { ApiBaseUrl = "http://relay.test" }, "ABCD-EFGH", [package]));
        // The size check ends the upload before any HTTP request is sent.
        Assert.Equal(0, relay.Requests);
    }

    /// <summary>A relay for one code that, like the real one, hands the package out once.</summary>
    private sealed class FakeRelay : HttpMessageHandler
    {
        /// <summary>
        /// The last registered card, served back on the contact path.
        /// </summary>
        private string? _card;
        /// <summary>
        /// Uploaded package bytes, set back to null once downloaded.
        /// </summary>
        private byte[]? _package;
        public int Requests { get; private set; }

        /// <summary>
        /// Routes by method and path: POST registers a card, the contact path returns it, PUT on
        /// the package path stores bytes and any other method there returns them once, and every
        /// other path is 404. The package path answers 204 No Content when nothing waits or after a
        /// PUT.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Counted before routing, so every request shows up in Requests, even one answered
            // 404.
            Requests++;
            var path = request.RequestUri!.AbsolutePath;
            if (request.Method == HttpMethod.Post && path == "/api/v1/transfers")
            {
                _card = await request.Content!.ReadAsStringAsync(cancellationToken);
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"code\":\"ABCD-EFGH\"}", Encoding.UTF8, "application/json") };
            }
            if (path == "/api/v1/transfers/ABCD-EFGH/contact") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_card!) };
            if (path != "/api/v1/transfers/ABCD-EFGH/package") return new HttpResponseMessage(HttpStatusCode.NotFound);
            if (request.Method == HttpMethod.Put) _package = await request.Content!.ReadAsByteArrayAsync(cancellationToken);
            else if (_package is { } package)
            {
                _package = null;
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(package) };
            }
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }
}
