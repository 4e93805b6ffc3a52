/*
 * Carries the front end's requests to the running execution engines registered in the database and
 * opens their encrypted replies. OnlineAsync reads the fresh, enabled engine rows for a tenant,
 * and each public call picks its target from that list. Each request body is JSON sealed with
 * AES-GCM under a key hashed from the engine's API key. JSON replies are opened by AnswerAsync and
 * binary media replies by DecryptMediaItem. Every engine call goes through one shared HttpClient,
 * and transport failures, timeouts and rejections come back as result codes rather than
 * exceptions.
 */
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Ixvotix.Data;
using Ixvotix.Data.Models;
using Ixvotix.Frontend.Shared.Services;

namespace Ixvotix.Frontend.Web.Services;

/// <summary>
/// Communication with the connected ExecutionEngine instances. The target is resolved by the central
/// register i.e. ExecutionEngine rows, which each instance keeps fresh by itself.
/// </summary>
internal sealed class EngineConnection(IDbContextFactory<IxvotixDbContext> contexts, ILogger<EngineConnection> logger)
{
    /// <summary>Associated data of the AES-GCM messages the front end encrypts for the engine.</summary>
    private static readonly byte[] AssociatedData = System.Text.Encoding.ASCII.GetBytes("Ixvotix storage test v1");

    /// <summary>Associated data of the engine's encrypted replies.</summary>
    private static readonly byte[] AnswerData = System.Text.Encoding.ASCII.GetBytes("Ixvotix answer v1");

    /// <summary>
    /// One client shared by all calls, with no redirects, proxy or cookies, so a request only
    /// reaches the address taken from the engine row.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false })
    {
        // A request running past 100 seconds ends in a TaskCanceledException while the caller's
        // token is still live; the public methods turn that into a "Timeout" or
        // "EngineUnavailable" code.
        Timeout = TimeSpan.FromSeconds(100),
    };

    /// <summary>Domain of the encrypted picture item streams.</summary>
    private static readonly byte[] MediaItemData = System.Text.Encoding.ASCII.GetBytes("Ixvotix picture v1");

    /// <summary>
    /// Decrypts one engine's picture item reply: nonce, cipher text and tag; the plain text opens
    /// with the content type line, the item bytes follow it.
    /// </summary>
    private static (byte[] Content, string ContentType)? DecryptMediaItem(string key, byte[] envelope)
    {
        // Twelve nonce bytes plus a sixteen byte tag take 28 bytes, so this leaves at least two
        // bytes of plain text. For a 100 byte envelope, bytes 0–11 are the nonce, 12–83 the cipher
        // text and 84–99 the tag.
        if (envelope.Length < 30)
        {
            return null;
        }

        // SHA-256 of the prefixed key gives the 32 byte AES key; Encrypt and AnswerAsync derive
        // the same key, so all three must keep the same prefix.
        var secret = SHA256.HashData(Encoding.ASCII.GetBytes("Ixvotix engine API|" + key));
        var cipher = envelope.AsSpan(12, envelope.Length - 12 - 16);
        var plain = new byte[cipher.Length];
        try
        {
            using var aesgcm = new AesGcm(secret, 16);
            // The media label is the associated data, so a reply sealed under the answer or
            // request label fails the tag check here.
            aesgcm.Decrypt(envelope.AsSpan(0, 12), cipher, envelope.AsSpan(envelope.Length - 16), plain, MediaItemData);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }

        var lineEnd = Array.IndexOf(plain, (byte)'\n');
        // The content type must be at least seven characters, one past "image/", and at most
        // forty. A missing newline gives -1 and is refused as well. For "image/png\n…", lineEnd is
        // 9.
        if (lineEnd < 7 || lineEnd > 40)
        {
            return null;
        }

        var contentType = Encoding.ASCII.GetString(plain, 0, lineEnd);
        if (!contentType.StartsWith("image/", StringComparison.Ordinal) && !contentType.StartsWith("video/", StringComparison.Ordinal))
        {
            return null;
        }

        // Everything after the newline is the item; "image/png\nABC" yields the bytes of "ABC"
        // with type "image/png".
        return (plain[(lineEnd + 1)..], contentType);
    }

    /// <summary>
    /// Opens a JSON envelope reply ({nonce, data}, both base64) and deserializes the decrypted JSON
    /// as T. It returns null for a missing field, bad base64, a wrong nonce length, short cipher
    /// text or a failed tag. A JsonException from reading or deserializing is left to the caller.
    /// </summary>
    private static async Task<T?> AnswerAsync<T>(HttpResponseMessage response, string key, CancellationToken cancellation)
        where T : class
    {
        // ReadFromJsonAsync uses web defaults, so lowercase "nonce" and "data" still bind to the
        // capitalised Envelope properties.
        var envelopeValue = await response.Content.ReadFromJsonAsync<Envelope>(cancellation);
        if (envelopeValue?.Nonce == null || envelopeValue.Data == null)
        {
            return null;
        }

        byte[] nonce;
        byte[] cipher;
        try
        {
            nonce = Convert.FromBase64String(envelopeValue.Nonce);
            cipher = Convert.FromBase64String(envelopeValue.Data);
        }
        catch (FormatException)
        {
            return null;
        }

        if (nonce.Length != 12 || cipher.Length < 16)
        {
            return null;
        }

        // The last sixteen bytes are the tag: a 40 byte cipher gives 24 bytes of JSON and a tag at
        // 24–39.
        var data = new byte[cipher.Length - 16];
        try
        {
            using var aesgcm = new AesGcm(SHA256.HashData(Encoding.ASCII.GetBytes("Ixvotix engine API|" + key)), 16);
            aesgcm.Decrypt(nonce, cipher.AsSpan(0, data.Length), cipher.AsSpan(data.Length), data, AnswerData);
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }

        // Default serializer options match names case-sensitively, which is why EngineResult and
        // EngineCount use lowercase parameter names.
        return JsonSerializer.Deserialize<T>(data);
    }

    /// <summary>Encrypts a request for the engine: a fresh nonce, the cipher text with its tag appended.</summary>
    private static object Encrypt(string key, byte[] plain)
    {
        var secret = SHA256.HashData(Encoding.ASCII.GetBytes("Ixvotix engine API|" + key));
        // A new random nonce for every request, since AES-GCM must never reuse a nonce with the
        // same key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var aesgcm = new AesGcm(secret, tag.Length))
        {
            aesgcm.Encrypt(nonce, plain, cipher, tag, AssociatedData);
        }

        // The caller's plain buffer is wiped here, so it cannot be read or sent again after this
        // call.
        CryptographicOperations.ZeroMemory(plain);
        byte[] sealedData = [.. cipher, .. tag];
        // The anonymous object serializes to {"nonce":…,"data":…}, with data holding the cipher
        // text followed by the tag.
        return new { nonce = Convert.ToBase64String(nonce), data = Convert.ToBase64String(sealedData) };
    }

    /// <summary>The running engines seen within the last minute that may serve the tenant, its own
    /// engines before the shared ones.</summary>
    private async Task<List<Endpoint>> OnlineAsync(long? tenantId, CancellationToken cancellation)
    {
        await using var context = await contexts.CreateDbContextAsync(cancellation);
        // An engine counts as online only if its LastSeen lies within EngineRules.StaleSeconds of
        // now.
        var limit = DateTime.UtcNow.AddSeconds(-EngineRules.StaleSeconds);
        // With a null tenantId every engine qualifies. Sorting by IdTenant == null puts false
        // first, so the tenant's own engines come before the shared ones, each group by Id.
        var engines = await context.ExecutionEngine.AsNoTracking()
            .Where(x => x.IsEnabled && x.IsRunning && x.LastSeen >= limit && x.Host != null
                && x.ApiPort != null && x.ApiKey != null && (tenantId == null || x.IdTenant == null || x.IdTenant == tenantId))
            .OrderBy(x => x.IdTenant == null).ThenBy(x => x.Id)
            .Select(x => new
            {
                x.Id,
                x.Host,
                x.ApiPort,
                x.ApiKey,
                x.IdTenant,
                x.IsDraining,
                Adapters = x.Capabilities.Where(c => c.Kind == "Adapter" && c.Available).Select(c => c.Name).ToList(),
            })
            .ToListAsync(cancellation);
        var endpoints = new List<Endpoint>();
        foreach (var x in engines)
        {
            // The host must be a literal IP address; rows with a name, a port outside 1–65535 or
            // an empty key are dropped rather than failing the call.
            if (IPAddress.TryParse(x.Host, out var host) && x.ApiPort is int port and >= 1 and <= 65535 && x.ApiKey is { Length: > 0 } key)
            {
                endpoints.Add(new Endpoint(x.Id, host, port, key, x.IdTenant, x.IsDraining, x.Adapters.ToHashSet(StringComparer.Ordinal)));
            }
        }

        return endpoints;
    }

    /// <summary>Tries to hand off without waiting for the next check time.</summary>
    public async Task TriggerAsync(long tenantId, long requestId)
    {
        // A single four second budget covers the database read and all engine posts together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        try
        {
            // Draining engines are skipped, and every other engine gets the nudge at once.
            var endpoints = (await OnlineAsync(tenantId, timeout.Token)).Where(x => !x.Draining).ToList();
            await Task.WhenAll(endpoints.Select(engine => TriggerOneAsync(engine, tenantId, requestId, timeout.Token)));
        }
        catch (Exception exception) when (exception is OperationCanceledException or DbException)
        {
            // Only cancellation and database errors are caught here; per-engine HTTP failures are
            // already handled inside TriggerOneAsync, so one failing engine does not stop the
            // others.
            logger.LogWarning("Execution request {RequestId} will wait for polling ({ErrorType}).", requestId, exception.GetType().Name);
        }
    }
    private async Task TriggerOneAsync(Endpoint engine, long tenantId, long requestId, CancellationToken cancellation)
    {
        try
        {
            // The timestamp is seconds with a fraction, for example 1234567 ms becomes 1234.567.
            var plain = JsonSerializer.SerializeToUtf8Bytes(new { timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, id = requestId, tenantId });
            using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(Encrypt(engine.Key, plain)));
            // A failure here only logs; the request is still picked up when the engine next polls.
            using var response = await Http.PostAsync(new UriBuilder("http", engine.Address.ToString(), engine.Port, "/execution-requests/check").Uri, content, cancellation);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("Engine {Engine}: execution request {RequestId} will wait for polling (HTTP {Status}).", engine.Id, requestId, response.StatusCode);
            }
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            logger.LogWarning("Engine {Engine}: execution request {RequestId} will wait for polling ({ErrorType}).", engine.Id, requestId, exception.GetType().Name);
        }
    }

    /// <summary>Counts the images of each source folder on the tenant's engine: the request goes
    /// encrypted, nothing travels back but how many files a folder holds.</summary>
    public async Task<SourceImageCheck> CountSourcesAsync(long tenantId, CancellationToken cancellation = default, long? userId = null)
    {
        var endpoints = await OnlineAsync(tenantId, cancellation);
        // The first endpoint is the tenant's own engine when one is online, otherwise the lowest
        // Id shared one.
        if (endpoints.FirstOrDefault() is not { } engine)
        {
            return new SourceImageCheck(false, "EngineUnknown", []);
        }

        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(new { timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, tenantId, userId });
            using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(Encrypt(engine.Key, plain)));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var response = await Http.PostAsync(new Uri($"http://{Host(engine.Address)}:{engine.Port}/sources/count"), content, cancellation);
            // A 401 is reported apart from other failures as "EngineRejected"; any other
            // non-success status becomes "EngineUnavailable".
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized)
            {
                return new SourceImageCheck(false, "EngineRejected", []);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new SourceImageCheck(false, "EngineUnavailable", []);
            }

            var answer = await AnswerAsync<EngineCount>(response, engine.Key, cancellation);
            // A missing answer, ok false or no sources list all fail, using the engine's code when
            // it sent one.
            if (answer is not { ok: true, sources: not null })
            {
                return new SourceImageCheck(false, answer?.code ?? "EngineUnavailable", []);
            }

            // Folders are numbered by position from 1, and the engine's own id field is not used.
            return new SourceImageCheck(true, "Ok", answer.sources.Select((source, index) => new SourceImageCount(index + 1, source.images, source.error)).ToArray());
        }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new SourceImageCheck(false, "Timeout", []);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            logger.LogWarning("Counting the source images failed ({ErrorType}).", exception.GetType().Name);
            return new SourceImageCheck(false, "EngineUnreachable", []);
        }
    }
    /// <summary>The original file of a media item, read through the tenant's engine; display asks for
    /// a browser-viewable form, size for a picture no larger than that many pixels.</summary>
    public async Task<(byte[]? data, string? type, string? code)> OriginalAsync(long tenantId, long mediaItemId, long userId, CancellationToken cancellation, bool display = false, int? size = null)
    {
        var (item, _, code) = await MediaItemAsync(tenantId, "/media/original", new { timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, tenantId, userId, mediaItemId, display, size }, cancellation);
        return (item?.Content, item?.ContentType, code);
    }

    /// <summary>A part of a media item's file from start on, with the file's total length and the
    /// offset the engine answered from.</summary>
    public async Task<(byte[]? data, string? type, long total, long offset, string code)> RangeAsync(long tenantId, long mediaItemId, long userId, long start, int length, CancellationToken cancellation)
    {
        var (item, headers, code) = await MediaItemAsync(tenantId, "/media/range", new { timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, tenantId, userId, mediaItemId, start, length }, cancellation);
        // Yields 0 when there are no headers, the header is absent or its first value is not a
        // whole number, so failed calls report total and offset 0.
        long Header(string name) => headers != null && headers.TryGetValues(name, out var values) && long.TryParse(values.FirstOrDefault(), out var value) ? value : 0;
        return (item?.Content, item?.ContentType, Header("X-Ixvotix-Total"), Header("X-Ixvotix-Offset"), code);
    }

    /// <summary>Sends an encrypted media item request to the tenant's engine and opens the binary reply.</summary>
    private async Task<((byte[] Content, string ContentType)? Item, System.Net.Http.Headers.HttpResponseHeaders? Headers, string Code)> MediaItemAsync(long tenantId, string path, object request, CancellationToken cancellation)
    {
        if ((await OnlineAsync(tenantId, cancellation)).FirstOrDefault() is not { } engine)
        {
            return (null, null, "EngineUnknown");
        }

        try
        {
            using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(Encrypt(engine.Key, JsonSerializer.SerializeToUtf8Bytes(request))));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var response = await Http.PostAsync(new Uri($"http://{Host(engine.Address)}:{engine.Port}{path}"), content, cancellation);
            if (!response.IsSuccessStatusCode)
            {
                // Status codes map to result codes, so callers can tell a missing item, a refusal
                // and a rejected key apart.
                return (null, null, response.StatusCode switch
                {
                    HttpStatusCode.NotFound => "NotFound",
                    HttpStatusCode.Forbidden => "Forbidden",
                    HttpStatusCode.Unauthorized => "EngineRejected",
                    _ => "EngineUnavailable",
                });
            }

            var item = DecryptMediaItem(engine.Key, await response.Content.ReadAsByteArrayAsync(cancellation));
            // Headers are returned even when decryption fails; the code then says
            // "EngineUnavailable".
            return (item, response.Headers, item is null ? "EngineUnavailable" : "Ok");
        }
        catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException && !cancellation.IsCancellationRequested)
        {
            logger.LogWarning("Engine {Engine}: media item request failed ({ErrorType}).", engine.Id, exception.GetType().Name);
            return (null, null, "EngineUnavailable");
        }
    }

    /// <summary>An online engine as the front end addresses it; the address is parsed client side
    /// from the registered host.</summary>
    private sealed record Endpoint(long Id, IPAddress Address, int Port, string Key, long? TenantId, bool Draining, IReadOnlySet<string> Adapters);
    private static string Host(IPAddress address) => address.AddressFamily is AddressFamily.InterNetworkV6 ? $"[{address}]" : address.ToString();

    /// <summary>An ExecutionEngine.Setup draft to test in the encrypted engine form: adapter type,
    /// the settings and the credential as they arrive at the engine — plus an output root's delete
    /// flag and an input root's test image count.</summary>
    public async Task<StorageTestResult> TestAsync(SetupStorage entry, CancellationToken cancellation = default, int countImages = 0, long? tenantId = null)
    {
        var output = entry is SetupOutput;
        // A draft that fails local validation never reaches an engine, and StorageConfiguration's
        // problem and detail are passed back.
        var (storage, problem, detail) = StorageConfiguration.Check(entry, output);
        if (storage is null)
        {
            return new StorageTestResult(false, "Invalid", problem, detail, null, null);
        }

        // the draft is validated against an adapter code advertised by a reachable engine
        // — engines that advertise no adapters serve as fallback.
        var endpoints = await OnlineAsync(tenantId, cancellation);
        if (endpoints.Count == 0)
        {
            return new StorageTestResult(false, "EngineUnknown", null, null, null, null);
        }

        // Prefers the first engine advertising the adapter id, then the first one advertising
        // none. Both groups keep OnlineAsync's order, so the tenant's own engines win within each.
        var engine = endpoints.Where(x => x.Adapters.Contains(storage.Adapter.Id))
            .Concat(endpoints.Where(x => x.Adapters.Count == 0)).FirstOrDefault();
        if (engine is null)
        {
            return new StorageTestResult(false, "EngineUnsupported", null, null, null, null);
        }

        var (_, address, port, key, _, _, _) = engine;
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(new
            {
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
                storage = new
                {
                    adapter = storage.Adapter.Id,
                    settings = storage.Settings,
                    credentialType = storage.CredentialType,
                    secret = storage.Secret,
                    isSource = !output,
                    deleteSourceFiles = entry is SetupSource source && source.DeleteSourceFiles,
                    countImages = output ? 0 : Math.Clamp(countImages, 0, 500),
                },
            });
            using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(Encrypt(key, plain)));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var response = await Http.PostAsync(new Uri($"http://{Host(address)}:{port}/storage/test"), content, cancellation);
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized)
            {
                return new StorageTestResult(false, "EngineRejected", null, null, null, null);
            }
            if (!response.IsSuccessStatusCode)
            {
                return new StorageTestResult(false, "EngineUnavailable", null, null, null, null);
            }

            var answer = await AnswerAsync<EngineResult>(response, key, cancellation);
            return answer is not null
                ? new StorageTestResult(answer.ok, answer.code ?? "EngineUnavailable", answer.detail, null, answer.notes ?? [], answer.detailData is { ValueKind: JsonValueKind.Object } data ? data.GetRawText() : null, answer.images)
                : new StorageTestResult(false, "EngineUnavailable", null, null, null, null);
        }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested)
        {
            return new StorageTestResult(false, "Timeout", null, null, null, null);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException)
        {
            logger.LogWarning("The ExecutionEngine connection test failed ({ErrorType}).", exception.GetType().Name);
            return new StorageTestResult(false, "EngineUnreachable", null, null, null, null);
        }
    }
    /// <summary>Engine side answer slot — the ok flag, the code and the engine side message; detailData
    /// carries the adapter specific result, that and the image count flow to the test result.</summary>
    private sealed record EngineResult(bool ok, string code, string detail, string[] notes, JsonElement? detailData, int? images = null);

    /// <summary>Engine side source folder image numbers — one entry per source folder, the error set
    /// where the folder could not be counted.</summary>
    private sealed record EngineCount(bool ok, string code, EngineSourceCount[] sources);
    /// <summary>
    /// The JSON shape of an encrypted engine reply, bound through ReadFromJsonAsync.
    /// </summary>
    private sealed record Envelope(string Nonce, string Data);
    /// <summary>
    /// One counted folder; images is null and error is set when the engine could not count it.
    /// </summary>
    private sealed record EngineSourceCount(long id, int? images, string? error);
}
