/*
 * Exercises certificate sign-in against the controller stub under the "smartcard" provider.
 * ControllerSignIn starts the client with a certificate folder written by the stub. Each test
 * picks a certificate through ThumbprintOf, answers login actions over the UI bridge, and waits
 * for the next login action, state or signed-in user. Of the two users, judy signs in without a
 * PIN and ivan needs one, for which "1234" is accepted and "0000" refused. The last test uses
 * FileCertificateStore and CertificateProvider directly to show that a cached PIN outlasts a new
 * read of the store.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Proxy;
using Stubs;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class CertificateSignInTests
{
    /// <summary>
    /// Certificates maps a thumbprint to a subject name, and the key is returned. The trailing
    /// comma in "CN=judy," keeps a longer name with the same start from matching. Single throws if
    /// no certificate, or more than one, matches.
    /// </summary>
    private static string ThumbprintOf(UiActionContract action, string user) =>
        action.Certificates.Single(certificate => certificate.Value.StartsWith($"CN={user},")).Key;

    [Fact]
    public async Task CertificateWithoutPinSignsIn()
    {
        await using var signIn = await ControllerSignIn.StartAsync("smartcard");
        // Two certificates in the action show that the folder has been read before a thumbprint is
        // chosen.
        UiActionContract action = await signIn.LoginActionAsync(action => action.Certificates?.Count == 2);

        await signIn.Ui.InvokeAsync<object>("loginCertificate", ThumbprintOf(action, "judy"));

        Assert.Equal("judy", await signIn.SignedInUserAsync());
    }

    [Fact]
    public async Task PinIsAskedForCanBeWithdrawnAndAWrongOneIsRefused()
    {
        await using var signIn = await ControllerSignIn.StartAsync("smartcard");
        string ivan = ThumbprintOf(await signIn.LoginActionAsync(action => action.Certificates?.Count == 2), "ivan");

        await signIn.Ui.InvokeAsync<object>("loginCertificate", ivan);
        // ShowPinUi signals that a PIN is being asked for. Cancelling has to clear it before the
        // same certificate can be chosen again.
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePinCancel");
        await signIn.LoginActionAsync(action => !action.ShowPinUi);

        await signIn.Ui.InvokeAsync<object>("loginCertificate", ivan);
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePin", "0000");
        // A wrong PIN leaves an error mentioning "PIN" on the login action, and the flow restarts
        // from choosing the certificate.
        Assert.Contains("PIN", (await signIn.LoginActionAsync(action => action.ErrorMessage != null)).ErrorMessage);

        await signIn.Ui.InvokeAsync<object>("loginCertificate", ivan);
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePin", "1234");
        Assert.Equal("ivan", await signIn.SignedInUserAsync());
    }

    [Fact]
    public async Task RefreshReadsTheCertificateFolderAgain()
    {
        // Without written certificates the folder starts empty, so a refresh is the only way the
        // two certificates can appear.
        await using var signIn = await ControllerSignIn.StartAsync("smartcard", writeCertificates: false);
        await signIn.LoginActionAsync(action => action.Certificates?.Count == 0);

        signIn.Controller.WriteUserCertificates(signIn.CertificateFolder);
        await signIn.Ui.InvokeAsync<object>("loginCertificateRefresh");

        await signIn.LoginActionAsync(action => action.Certificates?.Count == 2);
    }

    [Theory]
    [InlineData("judy", null, "enterPasswordCertificate")]
    [InlineData("ivan", "1234", "enterPasswordCertificatePin")]
    public async Task GatewaysPasswordRemedyIsAnsweredWithTheCertificatesSignature(string user, string pin, string type)
    {
        // Both stubs are created with port 0, and their actual ports are read back through Port.
        using var gateway = new GatewayStub(0);
        using var driver = new DriverStub(0, new ProxyVpnDevice(null, "127.0.0.1"));
        // The first site's gateway list becomes the single gateway stub over Tls, so the session
        // comes up on it.
        string configPath = ControllerConfigs.With(config =>
            config["sites"]![0]!["gateways"] = JsonNode.Parse($$"""[{"name":"gw","host":"127.0.0.1:{{gateway.Port}}","vpnProtocol":"Tls","weight":1}]"""));
        await using var signIn = await ControllerSignIn.StartAsync("smartcard", configPath, driverPort: driver.Port);
        // The instance is discarded, so only its construction, which links the gateway stub to the
        // controller's port, matters here.
        _ = new GatewayAuthorizer(gateway, GatewayAuthorizer.FromController(signIn.Controller.Port));
        await signIn.Ui.InvokeAsync<object>("loginCertificate", ThumbprintOf(await signIn.LoginActionAsync(action => action.Certificates?.Count == 2), user));
        if (pin != null)
        {
            await signIn.LoginActionAsync(action => action.ShowPinUi);
            await signIn.Ui.InvokeAsync<object>("loginCertificatePin", pin);
        }

        // The remedy is sent only after the first site is up, so it reaches an established
        // session.
        await signIn.Ui.StateAsync(state => state.SessionDetails?.Sites.FirstOrDefault()?.Status == "up");
        gateway.Send(JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            method = "password-authentication",
            @params = new { type = "password-authentication", message = "Sign again.", claimSuffix = "password", actionIdentifier = "p1" },
        }));
        // Per the inline data, a password remedy after a certificate login appears as
        // enterPasswordCertificate for judy and as enterPasswordCertificatePin for ivan, whose
        // certificate needs a PIN.
        await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action.Id == "p1" && action.Type == type));

        // The answer carries only the action id without a PIN, or the id followed by the PIN.
        await signIn.Ui.InvokeAsync<object>("respondEnterPasswordCertificate", pin == null ? ["p1"] : ["p1", pin]);

        await signIn.Ui.StateAsync(state => !state.PendingActions.Exists(action => action.Id == "p1"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RenewalSignsWithTheCachedPinOrAsksForIt(bool pinCaching)
    {
        // At 0.1 minutes the claims token lasts six seconds, so the renewal prompt comes up within
        // the test.
        await using var signIn = await ControllerSignIn.StartAsync("smartcard", ControllerConfigs.With("claimsTokenMinutes", 0.1));
        // Caching is set before the PIN is entered at sign-in, which decides whether renewal can
        // sign without asking again.
        await signIn.Ui.InvokeAsync<object>("setPinCaching", pinCaching);
        await signIn.Ui.InvokeAsync<object>("loginCertificate", ThumbprintOf(await signIn.LoginActionAsync(action => action.Certificates?.Count == 2), "ivan"));
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePin", "1234");

        await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action is { Id: "token-renewal", Type: "renewCertificate" }));
        if (!pinCaching)
        {
            // Without caching, a wrong PIN is tried first. It leaves a PIN error on the same
            // "token-renewal" action, which stays pending.
            await signIn.Ui.InvokeAsync<object>("respondRenewCertificatePin", "token-renewal", "0000");
            await signIn.Ui.StateAsync(state => state.PendingActions.Exists(action => action.Id == "token-renewal" && action.ErrorMessage?.Contains("PIN") == true));
        }

        // With caching the renewal is confirmed with its id alone; otherwise the correct PIN comes
        // with it.
        await signIn.Ui.InvokeAsync<object>(pinCaching ? "respondRenewCertificate" : "respondRenewCertificatePin", pinCaching ? ["token-renewal"] : ["token-renewal", "1234"]);

        await signIn.Ui.StateAsync(state => !state.PendingActions.Exists(action => action.Id == "token-renewal"));
    }

    [Fact]
    public void CachedPinSignsUntilRemovedAndOutlastsAReadOfTheStore()
    {
        string dataFolder = Directory.CreateTempSubdirectory("certificate-store-").FullName;
        // The controller stub is only needed to write the users' certificates into the
        // "certificates" subfolder, and it is disposed right after.
        using (var controller = ControllerStub.Start(0))
        {
            controller.WriteUserCertificates(Path.Combine(dataFolder, "certificates"));
        }

        var store = new FileCertificateStore(dataFolder);
        // The PIN is set on the object from one read, while the provider gets its certificate from
        // a second read. Signing therefore shows that the PIN is held beyond the object it was set
        // on.
        store.ReadCertificates().Single(certificate => certificate.Name.StartsWith("CN=ivan,")).Pin = new NetworkCredential("", "1234").SecurePassword;
        var provider = new CertificateProvider("smartcard")
        {
            SecureCertificate = store.ReadCertificates().Single(certificate => certificate.Name.StartsWith("CN=ivan,")),
            Challenge = "challenge",
        };

        // The signed data carries the challenge unchanged.
        Assert.Equal("challenge", provider.CreateAuthenticationContract(null).SignedData.Data);
        provider.SecureCertificate.RemoveCertificatePin();
        // Once the PIN is removed, the same signing throws CryptographicException.
        Assert.Throws<CryptographicException>(() => provider.CreateAuthenticationContract(null));
    }
}
