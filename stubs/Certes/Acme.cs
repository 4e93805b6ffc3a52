// A stand-in for the Certes ACME client library, written here: an ACME client (RFC 8555,
// renewal information after RFC 9773) over HttpClient, with JWS signed by the account's ES256 key.
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Certes.Acme.Resource;

namespace Certes.Acme;

public interface IAcmeContext
{
    Task<IAccountContext> Account();

    Task<IAccountContext> NewAccount(IList<string> contact, bool termsOfServiceAgreed = false);

    Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false);

    Task<IOrderContext> NewOrder(IList<string> identifiers);

    /// <summary>A new order that replaces the certificate with the given ARI id (sent where the server offers ARI).</summary>
    Task<IOrderContext> NewReplacementOrder(IList<string> identifiers, string replacedCertificateId);

    /// <summary>The server's renewal information; without ARI on the server, one without a window.</summary>
    Task<RenewalInfo> GetRenewalInfo(string certificateId);
}

public interface IAccountContext
{
    Task<Account> Update(IList<string> contact = null, bool agreeTermsOfService = false);
}

public interface IOrderContext
{
    Task<IEnumerable<IAuthorizationContext>> Authorizations();

    Task<Order> Finalize(byte[] csr);

    Task<Order> Resource();

    Task<CertificateChain> Download();
}

public interface IAuthorizationContext
{
    Task<Authorization> Resource();

    Task<IChallengeContext> Http();
}

public interface IChallengeContext
{
    string Token { get; }

    string KeyAuthz { get; }

    Task<Challenge> Validate();

    Task<Challenge> Resource();
}

public class AcmeContext : IAcmeContext
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly Uri directoryUri;
    private readonly EcKey key;
    private readonly int badNonceRetryCount;
    private readonly HttpClient http = new(new SocketsHttpHandler
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, chain, errors) => WellKnownServers.Trusts(certificate, chain, errors) },
    });

    private Dictionary<string, JsonElement> directory;
    private string nonce;
    private Uri account;

    public AcmeContext(Uri directoryUri, IKey accountKey = null, int badNonceRetryCount = 1)
    {
        this.directoryUri = directoryUri;
        key = (EcKey)(accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256));
        this.badNonceRetryCount = badNonceRetryCount;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Certes/3.0");
    }

    public async Task<IAccountContext> Account() => await Register(new { onlyReturnExisting = true });

    public async Task<IAccountContext> NewAccount(IList<string> contact, bool termsOfServiceAgreed = false) =>
        await Register(new { contact, termsOfServiceAgreed });

    public Task<IAccountContext> NewAccount(string email, bool termsOfServiceAgreed = false) =>
        NewAccount(new List<string> { "mailto:" + email }, termsOfServiceAgreed);

    /// <summary>
    /// Only identifiers are taken here, each sent as a dns identifier, while the Certes NewOrder
    /// also accepts optional notBefore and notAfter dates.
    /// </summary>
    public Task<IOrderContext> NewOrder(IList<string> identifiers) => NewReplacementOrder(identifiers, null);

    public async Task<IOrderContext> NewReplacementOrder(IList<string> identifiers, string replacedCertificateId)
    {
        string replaces = await Endpoint("renewalInfo") is null ? null : replacedCertificateId;
        var order = new { identifiers = identifiers.Select(x => new Identifier { Type = "dns", Value = x }), replaces };
        return new OrderContext(this, (await Post(await Endpoint("newOrder"), order)).Location);
    }

    public async Task<RenewalInfo> GetRenewalInfo(string certificateId)
    {
        if (await Endpoint("renewalInfo") is not { } renewalInfo)
        {
            return new RenewalInfo();
        }

        using HttpResponseMessage response = await http.GetAsync(new Uri(renewalInfo.AbsoluteUri.TrimEnd('/') + "/" + certificateId));
        return await Read<RenewalInfo>(response);
    }

    internal string KeyAuthz(string token) => token + "." + key.Thumbprint();

    private async Task<IAccountContext> Register(object payload)
    {
        account = (await Post(await Endpoint("newAccount"), payload, jwk: true)).Location;
        return new AccountContext(this, account);
    }

    private async Task<Uri> Endpoint(string name)
    {
        if (directory is null)
        {
            using HttpResponseMessage response = await http.GetAsync(directoryUri);
            directory = await Read<Dictionary<string, JsonElement>>(response);
        }

        return directory.TryGetValue(name, out JsonElement url) && url.ValueKind == JsonValueKind.String ? new Uri(url.GetString()) : null;
    }

    internal async Task<T> Post<T>(Uri url, object payload) => JsonSerializer.Deserialize<T>((await Post(url, payload)).Body, Json);

    /// <summary>A JWS-signed POST (payload null: POST-as-GET), retried on badNonce.</summary>
    internal async Task<(string Body, Uri Location)> Post(Uri url, object payload, bool jwk = false)
    {
        for (int attempt = 0; ; attempt++)
        {
            if (nonce is null)
            {
                using HttpResponseMessage fresh = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, await Endpoint("newNonce")));
                nonce = Nonce(fresh) ?? throw new AcmeException("The ACME server gave no nonce.");
            }

            Dictionary<string, object> header = new() { ["alg"] = "ES256", ["nonce"] = nonce, ["url"] = url.AbsoluteUri };
            if (jwk)
            {
                header["jwk"] = key.Jwk();
            }
            else
            {
                header["kid"] = (account ?? (await Account() as AccountContext).Location).AbsoluteUri;
            }

            string head = Encode(header);
            string body = payload is null ? "" : Encode(payload);
            string jws = JsonSerializer.Serialize(new Dictionary<string, string> { ["protected"] = head, ["payload"] = body, ["signature"] = key.Sign(head + "." + body) });
            using StringContent content = new(jws, Encoding.UTF8);
            content.Headers.ContentType = new("application/jose+json");
            using HttpResponseMessage response = await http.PostAsync(url, content);
            nonce = Nonce(response);
            string text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return (text, response.Headers.Location);
            }

            AcmeError error = Problem(text);
            if (error?.Type != "urn:ietf:params:acme:error:badNonce" || attempt >= badNonceRetryCount)
            {
                throw new AcmeException(error?.Detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
            }
        }
    }

    private static string Encode(object value) => Base64Url.Encode(JsonSerializer.SerializeToUtf8Bytes(value, Json));

    private static string Nonce(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Replay-Nonce", out IEnumerable<string> values) ? values.First() : null;

    private static AcmeError Problem(string text)
    {
        try
        {
            return JsonSerializer.Deserialize<AcmeError>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static async Task<T> Read<T>(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            throw new AcmeException(Problem(text)?.Detail ?? $"{(int)response.StatusCode} {response.ReasonPhrase}");
        }

        return JsonSerializer.Deserialize<T>(text, Json);
    }
}

internal sealed class AccountContext(AcmeContext acme, Uri location) : IAccountContext
{
    public Uri Location => location;

    public Task<Account> Update(IList<string> contact = null, bool agreeTermsOfService = false) =>
        acme.Post<Account>(location, new { contact, termsOfServiceAgreed = agreeTermsOfService });
}

internal sealed class OrderContext(AcmeContext acme, Uri location) : IOrderContext
{
    public async Task<IEnumerable<IAuthorizationContext>> Authorizations() =>
        (await Resource()).Authorizations.Select(x => new AuthorizationContext(acme, x)).ToList();

    public async Task<Order> Finalize(byte[] csr) => await acme.Post<Order>((await Resource()).Finalize, new { csr = Base64Url.Encode(csr) });

    public Task<Order> Resource() => acme.Post<Order>(location, null);

    /// <summary>
    /// Download takes no preferred chain name here and keeps the chain the server links first,
    /// while Certes can take a preferred chain name to pick an alternate chain.
    /// </summary>
    public async Task<CertificateChain> Download() => new((await acme.Post((await Resource()).Certificate, null)).Body);
}

internal sealed class AuthorizationContext(AcmeContext acme, Uri location) : IAuthorizationContext
{
    public Task<Authorization> Resource() => acme.Post<Authorization>(location, null);

    public async Task<IChallengeContext> Http()
    {
        // With no http-01 challenge this stub throws an AcmeException, while the Certes Http
        // extension returns null.
        Challenge http = (await Resource()).Challenges?.FirstOrDefault(x => x.Type == "http-01")
            ?? throw new AcmeException("The ACME server offers no http-01 challenge.");
        return new ChallengeContext(acme, http.Url, http.Token, acme.KeyAuthz(http.Token));
    }
}

internal sealed class ChallengeContext(AcmeContext acme, Uri location, string token, string keyAuthz) : IChallengeContext
{
    public string Token => token;

    public string KeyAuthz => keyAuthz;

    public Task<Challenge> Validate() => acme.Post<Challenge>(location, new { });

    public Task<Challenge> Resource() => acme.Post<Challenge>(location, null);
}
