// Stands in for the controller: the sign-in service that a profile's session talks to over HTTPS
// (ControllerFetcher's paths). It is not rebuilt; it does the real work from its config file:
// users and passwords of its identity providers, a licensed-user limit, the sites that each
// user's policies entitle them to, token lifetimes, client and profile settings. Its CA, made at
// start, signs its server certificate, the clients' VPN certificates and (RS256) the claims and
// entitlement tokens; with a next CA configured, `next-ca` on its standard input switches to it,
// and `revoke USER` revokes the user's claims tokens. Log packages that clients upload are stored
// in LogsFolder. It also plays the external identity provider (a sign-in page,
// ControllerStub.SignIn.cs) and checks certificate sign-ins, and serves a client update package
// when its config names one.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Utility.Json;

namespace Stubs.Controller;

public sealed partial class ControllerStub : IDisposable
{
    private readonly ControllerConfig _config;
    private readonly HashSet<string> _licensedUsers = [];
    private readonly HashSet<string> _revokedTokenIds = [];
    private readonly Dictionary<string, List<string>> _tokenIdsByUser = [];
    private CertificateAuthority _authority = new();
    private CertificateAuthority _nextAuthority;
    private CertificateAuthority _previousAuthority;
    private WebApplication _app;

    private ControllerStub(ControllerConfig config)
    {
        _config = config;
        _nextAuthority = config.NextCa ? new CertificateAuthority() : null;
    }

    public int Port { get; private set; }

    /// <summary>
    /// Each request answered, as it prints it: "METHOD PATH -> STATUS".
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>
    /// Where uploaded log packages are stored, as ID.zip: controller-PORT-logs in the temp folder.
    /// </summary>
    public string LogsFolder => Path.Combine(Path.GetTempPath(), $"controller-{Port}-logs");

    /// <summary>
    /// https://127.0.0.1:PORT/?ca=FINGERPRINT&amp;idp=FIRST_IDENTITY_PROVIDER&amp;name=PROFILE_NAME
    /// </summary>
    public string ProfileUrl => ProfileUrlOf(_config.IdentityProviders.FirstOrDefault()?.Name);

    public string ProfileUrlOf(string identityProvider) =>
        $"https://127.0.0.1:{Port}/?ca={_authority.CaFingerprint}" +
        $"&idp={Uri.EscapeDataString(identityProvider ?? "")}" +
        $"&name={Uri.EscapeDataString(_config.ProfileName ?? "")}";

    /// <summary>
    /// `controller PORT [config.json] [CERTIFICATE_FOLDER]`: serves until the process is stopped.
    /// </summary>
    public static int Run(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs -- controller PORT [config.json] [CERTIFICATE_FOLDER]");
            return 2;
        }

        using var controller = Start(port, args.ElementAtOrDefault(1));
        if (args.ElementAtOrDefault(2) is { } certificateFolder)
        {
            controller.WriteUserCertificates(certificateFolder);
        }

        foreach (var provider in controller._config.IdentityProviders)
        {
            Console.WriteLine(controller.ProfileUrlOf(provider.Name));
        }

        Console.CancelKeyPress += (_, _) => Environment.Exit(0);
        // "stop" and "start" on the standard input stop and resume serving, with the same CA;
        // "approve USER" approves the user's waiting push.
        while (Console.ReadLine() is { } line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (line.Trim() == "stop")
            {
                controller.StopListening();
                Console.WriteLine("Stopped.");
            }
            else if (line.Trim() == "start")
            {
                controller.Listen(controller.Port);
                Console.WriteLine($"Listening on 127.0.0.1:{controller.Port}.");
            }
            else if (words is ["approve", var username])
            {
                Console.WriteLine(controller.ApprovePush(username) ? $"Push of {username} approved." : $"No push of {username} is waiting.");
            }
            else if (words is ["next-ca"])
            {
                controller.SwitchToNextCa();
            }
            else if (words is ["revoke", var revoked])
            {
                controller.Revoke(revoked);
            }
        }

        controller._app.WaitForShutdown();
        return 0;
    }

    /// <summary>
    /// Serves with a certificate of the next CA from now on, and signs with it; the connections
    /// open so far are closed.
    /// </summary>
    public void SwitchToNextCa()
    {
        if (_nextAuthority == null)
        {
            Console.WriteLine("There is no next CA.");
            return;
        }

        _app.StopAsync().GetAwaiter().GetResult();
        (_previousAuthority, _authority, _nextAuthority) = (_authority, _nextAuthority, null);
        Listen(Port);
        Console.WriteLine($"Switched to the next CA {_authority.CaFingerprint}.");
    }

    /// <summary>
    /// The claims tokens issued to the user so far are refused from now on, and the user's devices
    /// need the second factor again.
    /// </summary>
    public void Revoke(string username)
    {
        lock (_licensedUsers)
        {
            _revokedTokenIds.UnionWith(_tokenIdsByUser.GetValueOrDefault(username) ?? []);
        }

        lock (_otpLock)
        {
            _onBoardingCookies.RemoveWhere(cookie => cookie.User == username);
        }

        Console.WriteLine($"Revoked the claims tokens of '{username}'.");
    }

    /// <summary>
    /// Starts the controller on 127.0.0.1 (port 0 picks a free one). Without a config path it reads
    /// controller.json beside the program.
    /// </summary>
    public static ControllerStub Start(int port, string configPath = null)
    {
        configPath ??= Path.Combine(AppContext.BaseDirectory, "controller.json");
        var config = File.ReadAllText(configPath).ToObject<ControllerConfig>();
        if (config.ClientUpdatePackage != null)
        {
            config.ClientUpdatePackage = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath))!, config.ClientUpdatePackage);
        }

        var controller = new ControllerStub(config);
        controller.Listen(port);
        return controller;
    }

    public void StopListening()
    {
        _app.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Serves again on the same port after StopListening.
    /// </summary>
    public void Listen() => Listen(Port);

    private void Listen(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        var serverCertificate = _authority.CreateServerCertificate();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(serverCertificate)));
        _app = builder.Build();

        _app.Use(async (context, next) =>
        {
            await next(context);
            string request = $"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}";
            Requests.Enqueue(request);
            Console.WriteLine(request);
        });
        _app.MapGet("/certificate-authority/ca/", () => Json(new CertificateContract { Certificate = _authority.CaPem }));
        _app.MapGet("/certificate-authority/ca/next", (HttpRequest request) => WithClaims(request, _ => _nextAuthority == null
            ? Error(StatusCodes.Status404NotFound, "There is no next CA certificate.")
            : Json(new CertificateContract { Certificate = _nextAuthority.CaPem })));
        _app.MapGet("/identity-providers/by-id/{id}", (string id) =>
            IdentityProvider(_config.IdentityProviders.Find(provider => provider.Id.ToString() == id)));
        _app.MapGet("/identity-providers/{name}", (string name) =>
            IdentityProvider(_config.IdentityProviders.Find(provider => provider.Name == name)));
        _app.MapPost("/authentication/", async (HttpRequest request) => Authenticate(await ReadAsync<LoginContract>(request)));
        _app.MapGet("/authentication/refresh-token", (HttpRequest request) =>
            WithClaims(request, claims => Json(new AuthenticationResponseContract { ClaimsToken = CreateClaimsToken(claims.Username, claims.DistinguishedName, claims.TokenId) })));
        _app.MapGet("/authorization/", (HttpRequest request) => WithClaims(request, claims => Authorize(claims, ReadAuthToken(request))));
        _app.MapPost("/certificate-authority/csr/client/", async (HttpRequest request) =>
        {
            var publicKey = await ReadAsync<PublicKeyContract>(request);
            return WithClaims(request, claims => Json(new CertificateContract
            {
                Certificate = _authority.SignClientCertificate(publicKey.PublicKey, claims.DistinguishedName, TimeSpan.FromMinutes(_config.VpnCertificateMinutes)),
            }));
        });
        _app.MapPost("/authentication/logout/", (HttpRequest request) => WithClaims(request, Logout));
        _app.MapPost("/logs/{id}", async (HttpRequest request, string id, string hostname) =>
        {
            using var package = new MemoryStream();
            await request.Body.CopyToAsync(package);
            return WithClaims(request, claims => StoreLogs(claims, Path.GetFileName(id), hostname, package.ToArray()));
        });
        MapSecondFactor();
        MapExternalSignIn();
        _app.MapGet("/client-update/{file}", (string file) =>
            file == Path.GetFileName(_config.ClientUpdatePackage) && File.Exists(_config.ClientUpdatePackage)
                ? Results.File(_config.ClientUpdatePackage, "application/octet-stream")
                : Error(StatusCodes.Status404NotFound, "No such update package."));

        _app.Start();
        Port = new Uri(_app.Urls.First()).Port;
    }

    private static async Task<T> ReadAsync<T>(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        return (await reader.ReadToEndAsync()).ToObject<T>();
    }

    private static IResult Json(object value) => Results.Content(value.ToJson(), "application/json");

    private static IResult Error(int statusCode, string message) =>
        Results.Content(new RestErrorContract { Message = message }.ToJson(), "application/json", Encoding.UTF8, statusCode);

    private IResult IdentityProvider(ProviderNameObject provider) =>
        provider == null ? Error(StatusCodes.Status404NotFound, "No such identity provider.")
        : provider.Type == "Certificate" ? Json(new ProviderNameObject { Id = provider.Id, Name = provider.Name, Type = provider.Type, Challenge = IssueChallenge() })
        : Json(provider);

    private UserConfig FindUser(string username) => _config.Users.Find(user => user.Username == username);

    private static string DistinguishedName(UserConfig user) => $"CN={user.Username},OU={user.IdentityProvider}";

    private static long Seconds(DateTimeOffset time) => time.ToUnixTimeSeconds();

    /// <summary>
    /// The user's sites and, per site, the entitlements that one of the user's policies grants,
    /// each with only those policies, and its apps.
    /// </summary>
    private List<(SiteConfig Site, List<Entitlement> Entitlements)> SitesOf(UserConfig user) =>
        _config.Sites
            .Select(site => (site, site.Entitlements
                .Select(entitlement => new Entitlement { PolicyNames = entitlement.PolicyNames.Intersect(user.Policies).ToList(), Apps = entitlement.Apps })
                .Where(entitlement => entitlement.PolicyNames.Count > 0)
                .ToList()))
            .Where(site => site.Item2.Count > 0)
            .ToList();

    private string CreateClaimsToken(string username, string distinguishedName, string tokenId)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_licensedUsers)
        {
            _tokenIdsByUser.TryAdd(username, []);
            _tokenIdsByUser[username].Add(tokenId);
        }

        // The ClaimsTokenInfo fields and a "jti" of its own, so that no two tokens are the same.
        return _authority.SignJwt(new
        {
            username,
            distinguishedName,
            tokenId,
            iat = Seconds(now),
            exp = Seconds(now.AddMinutes(_config.ClaimsTokenMinutes)),
            jti = Guid.NewGuid(),
        });
    }

    private IResult Authenticate(LoginContract login)
    {
        var provider = _config.IdentityProviders.Find(provider => provider.Name == login.ProviderName);
        if (provider?.Type == "Saml" && login.SamlResponse == null)
        {
            return SignInLink(provider, login.SwitchUser);
        }

        var user = provider?.Type switch
        {
            "Credentials" => FindUser(login.Username) is { } named && named.Password == login.Password ? named : null,
            "Saml" => UserOfSamlResponse(login.SamlResponse),
            "Certificate" => UserOfSignedData(login.SignedData),
            _ => null,
        };
        if (user == null || user.IdentityProvider != provider.Name)
        {
            return Error(StatusCodes.Status401Unauthorized, "Invalid user name or password.");
        }

        return SecondFactorRequired(user, login.OnBoardingCookie) ?? Authenticated(user, null);
    }

    private IResult Authenticated(UserConfig user, string onBoardingCookie)
    {
        var sites = SitesOf(user).Select(site => site.Site).ToList();
        return Json(new AuthenticationResponseContract
        {
            OnBoardingCookie = onBoardingCookie,
            ClaimsToken = CreateClaimsToken(user.Username, DistinguishedName(user), Guid.NewGuid().ToString()),
            DnsServers = sites.SelectMany(site => site.DnsServers).Distinct().ToList(),
            DnsSearchDomains = sites.SelectMany(site => site.DnsSearchDomains).Distinct().ToList(),
            OnDemandClaims = _config.OnDemandClaims,
            PasswordWarning = user.PasswordExpiresInDays is { } days
                ? new PasswordWarningContract { Message = $"Your password expires in {days} day(s).", Expires = DateTime.UtcNow.AddDays(days) }
                : null,
            InactivityTimeoutMinutes = _config.InactivityTimeoutMinutes,
            NetworkInactivityTimeoutEnabled = _config.NetworkInactivityTimeoutEnabled,
        });
    }

    private IResult Authorize(ClaimsTokenInfo claims, AuthTokenContract authToken)
    {
        lock (_licensedUsers)
        {
            if (authToken.UntrustedClaimsToken?.Split('.') is [_, var payload, _])
            {
                Console.WriteLine($"Device claims of '{claims.Username}': {Encoding.UTF8.GetString(Base64Url.DecodeFromChars(payload))}");
            }

            if (!_licensedUsers.Contains(claims.Username) && _licensedUsers.Count >= _config.LicensedUsers)
            {
                return Error(StatusCodes.Status402PaymentRequired, $"The licensed-user limit ({_config.LicensedUsers}) is reached.");
            }

            _licensedUsers.Add(claims.Username);
        }

        var user = FindUser(claims.Username);
        var now = DateTimeOffset.UtcNow;
        return Json(new AuthorizationResponseContract
        {
            EntitlementTokens = SitesOf(user).Select(site => _authority.SignJwt(new EntitlementTokenContract
            {
                Username = claims.Username,
                DistinguishedName = claims.DistinguishedName,
                TokenId = Guid.NewGuid().ToString(),
                IssuedAt = Seconds(now),
                Expires = Seconds(now.AddMinutes(_config.EntitlementTokenMinutes)),
                Site = site.Site,
                TokenInfo = new TokenInfo { AllocatedIpv4 = AllocateIpv4(site.Site, user) },
                Entitlements = site.Entitlements,
            })).ToList(),
            MessageOfTheDay = _config.MessageOfTheDay,
            ClientSettings = _config.ClientSettings,
            HelpUrl = _config.HelpUrl,
            RingfenceRules = _config.RingfenceRules,
            ProxyAutoConfigUrl = _config.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = _config.ProxyAutoConfigPersist,
            ProfileSettings = _config.ProfileSettings == null ? null : new ProfileSettingsContract
            {
                ControlledByAdmin = _config.ProfileSettings.ControlledByAdmin,
                Force = _config.ProfileSettings.Force,
                Profiles = _config.ProfileSettings.Profiles
                    .Select(profile => profile.StartsWith("https://") ? profile : $"https://127.0.0.1:{Port}/?ca={_authority.CaFingerprint}&{profile}")
                    .ToList(),
            },
            TrustedNetworkCheckDnsSuffix = _config.TrustedNetworkCheckDnsSuffix,
            ClientUpdateUrl = _config.ClientUpdatePackage == null ? null : $"https://127.0.0.1:{Port}/client-update/{Path.GetFileName(_config.ClientUpdatePackage)}",
            ForceClientUpdate = _config.ForceClientUpdate,
        });
    }

    private string AllocateIpv4(SiteConfig site, UserConfig user)
    {
        if (site.Ipv4Network == null)
        {
            return null;
        }

        // The base address plus two plus the user's place: the first user gets .2 of a /24.
        var bytes = IPNetwork.Parse(site.Ipv4Network).BaseAddress.GetAddressBytes();
        BinaryPrimitives.WriteUInt32BigEndian(bytes, BinaryPrimitives.ReadUInt32BigEndian(bytes) + 2 + (uint)_config.Users.IndexOf(user));
        return new IPAddress(bytes).ToString();
    }

    private IResult StoreLogs(ClaimsTokenInfo claims, string id, string hostname, byte[] package)
    {
        Directory.CreateDirectory(LogsFolder);
        var path = Path.Combine(LogsFolder, $"{id}.zip");
        File.WriteAllBytes(path, package);
        Console.WriteLine($"Stored the log package of '{claims.Username}' for '{id}' (host name '{hostname}'), {package.Length} bytes, at {path}");
        return Json(new { });
    }

    private IResult Logout(ClaimsTokenInfo claims)
    {
        lock (_licensedUsers)
        {
            _revokedTokenIds.Add(claims.TokenId);
            _licensedUsers.Remove(claims.Username);
        }

        return Json(new { });
    }

    /// <summary>
    /// Answers with 401 unless the bearer value (base64 of an AuthTokenContract's JSON) holds a
    /// claims token this controller signed, unexpired, not logged out, of a user it still has.
    /// </summary>
    private IResult WithClaims(HttpRequest request, Func<ClaimsTokenInfo, IResult> answer) =>
        ClaimsOf(request) is { } claims ? answer(claims) : Error(StatusCodes.Status401Unauthorized, "The claims token is missing, invalid or expired.");

    private ClaimsTokenInfo ClaimsOf(HttpRequest request)
    {
        string claimsToken = ReadAuthToken(request)?.ClaimsToken;
        var claims = _authority.VerifyJwt<ClaimsTokenInfo>(claimsToken) ?? _previousAuthority?.VerifyJwt<ClaimsTokenInfo>(claimsToken);

        lock (_licensedUsers)
        {
            return claims == null || claims.Expires < Seconds(DateTimeOffset.UtcNow) || _revokedTokenIds.Contains(claims.TokenId) || FindUser(claims.Username) == null
                ? null
                : claims;
        }
    }

    private static AuthTokenContract ReadAuthToken(HttpRequest request)
    {
        string header = request.Headers.Authorization;
        try
        {
            return header != null && header.StartsWith("Bearer ")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(header["Bearer ".Length..])).ToObject<AuthTokenContract>()
                : null;
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _authority.Dispose();
        _nextAuthority?.Dispose();
        _previousAuthority?.Dispose();
    }
}
