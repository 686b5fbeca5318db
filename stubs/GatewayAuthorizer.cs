// The gateway stand-in's side of the control channel: it answers the client's "authorize"
// request. The claims and entitlement tokens must be signed (RS256) by the controller's CA key
// (its certificate from the controller's GET /certificate-authority/ca/), unexpired and of the
// same user, and the entitlement token's site must have this gateway (127.0.0.1:PORT); device
// claims, when sent, must be a readable JWT. A refusal is the JSON-RPC error of the refused token
// (AuthorizeError) with the token's id as its data. A claims token whose signature does not verify
// makes it read the CA again for the next authorization: the controller may have switched CAs.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;

namespace Stubs;

public sealed class GatewayAuthorizer
{
    private readonly string _name;
    private readonly string _host;
    private readonly Func<string> _caCertificate;
    private string _publicKey;
    private int _authorizations;

    /// <summary>
    /// caCertificate gives the PEM certificate of the CA that signs the tokens.
    /// </summary>
    public GatewayAuthorizer(GatewayStub gateway, Func<string> caCertificate)
    {
        _name = $"gateway {gateway.Port}";
        _host = $"127.0.0.1:{gateway.Port}";
        _caCertificate = caCertificate;
        gateway.OnMessage += (tunnel, message) =>
        {
            if (Answer(message) is { } answer)
            {
                GatewayStub.JsonRpcFrames(answer, null).ForEach(tunnel.Write);
            }
        };
    }

    /// <summary>
    /// How many authorizations it granted.
    /// </summary>
    public int Authorizations => _authorizations;

    /// <summary>
    /// The CA certificate of the controller on 127.0.0.1:PORT, fetched with the project's fetcher.
    /// </summary>
    public static Func<string> FromController(int port) => () =>
        new RestFetcher(new Uri($"https://127.0.0.1:{port}/"), null, 10, () => null, 1)
            .Fetch<CertificateContract, object>("GET:/certificate-authority/ca/", null, null, 0).Certificate;

    /// <summary>
    /// The response to an "authorize" request; null for any other message.
    /// </summary>
    public string Answer(string message)
    {
        JsonNode request;
        try
        {
            request = JsonNode.Parse(message);
        }
        catch (JsonException)
        {
            return null;
        }

        if (request is not JsonObject || request["id"] is not { } id || request["method"]?.GetValueKind() != JsonValueKind.String
            || request["method"].GetValue<string>() != AuthorizeContract.Method)
        {
            return null;
        }

        JsonObject response = new() { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        try
        {
            (AuthorizeError error, string reason, string tokenId)? refusal = Check(request["params"].Deserialize<AuthorizeContract>());
            response[refusal == null ? "result" : "error"] = refusal is { } r
                ? new JsonObject { ["code"] = (int)r.error, ["message"] = r.reason, ["data"] = r.tokenId }
                : true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException)
        {
            Console.WriteLine($"{_name}: cannot authorize: {exception.Message}");
            response["error"] = new JsonObject { ["code"] = -32000, ["message"] = exception.Message };
        }

        return response.ToJsonString();
    }

    private (AuthorizeError, string, string)? Check(AuthorizeContract tokens)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        ClaimsTokenInfo claims;
        try
        {
            claims = TokenParser.ParseJwt<ClaimsTokenInfo>(tokens?.ClaimsToken, PublicKey());
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            _publicKey = null;
            return Refuse(AuthorizeError.ClaimsTokenInvalid, $"The claims token is invalid: {exception.Message}", tokens?.ClaimsToken);
        }

        if (claims.Expires <= now)
        {
            return Refuse(AuthorizeError.NewClaimsTokenRequired, "The claims token has expired.", tokens.ClaimsToken);
        }

        EntitlementTokenContract entitlement;
        try
        {
            entitlement = TokenParser.ParseJwt<EntitlementTokenContract>(tokens.EntitlementToken, PublicKey());
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            return Refuse(AuthorizeError.NewEntitlementTokenRequired, $"The entitlement token is invalid: {exception.Message}", tokens.EntitlementToken);
        }

        string refused = entitlement.Expires <= now ? "has expired"
            : entitlement.Username != claims.Username ? $"is not of '{claims.Username}'"
            : entitlement.Site?.Gateways.Any(gateway => gateway.Host == _host) != true ? $"is for site '{entitlement.Site?.Name}', which has no gateway {_host}"
            : null;
        if (refused != null)
        {
            return Refuse(AuthorizeError.NewEntitlementTokenRequired, $"The entitlement token {refused}.", tokens.EntitlementToken);
        }

        if (tokens.UntrustedClaimsToken != null && Payload(tokens.UntrustedClaimsToken) is not JsonObject)
        {
            return Refuse(AuthorizeError.InvalidDeviceClaims, "The device claims cannot be read.", null);
        }

        Console.WriteLine($"{_name}: authorized '{claims.Username}' for site '{entitlement.Site.Name}'" +
            (tokens.UntrustedClaimsToken != null ? $" with untrusted claims {Payload(tokens.UntrustedClaimsToken).ToJsonString()}" : ""));
        Interlocked.Increment(ref _authorizations);
        return null;
    }

    private (AuthorizeError, string, string) Refuse(AuthorizeError error, string reason, string token)
    {
        string tokenId = (Payload(token) as JsonObject)?["tokenId"]?.ToString();
        Console.WriteLine($"{_name}: refused token [{tokenId}]: {reason}");
        return (error, reason, tokenId);
    }

    private string PublicKey()
    {
        if (_publicKey == null)
        {
            using X509Certificate2 certificate = X509Certificate2.CreateFromPem(_caCertificate());
            using RSA key = certificate.GetRSAPublicKey();
            _publicKey = key!.ExportSubjectPublicKeyInfoPem();
        }

        return _publicKey;
    }

    /// <summary>
    /// A JWT's payload, unverified; null when it cannot be read.
    /// </summary>
    private static JsonNode Payload(string jwt)
    {
        try
        {
            return jwt?.Split('.') is [_, var payload, _] ? JsonNode.Parse(Base64Url.DecodeFromChars(payload)) : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return null;
        }
    }
}
