using System.Net;
using System.Security.Cryptography;
using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class CertificateSignInTests
{
    private static string ThumbprintOf(UiActionContract action, string user) =>
        action.Certificates.Single(certificate => certificate.Value.StartsWith($"CN={user},")).Key;

    [Fact]
    public async Task CertificateWithoutPinSignsIn()
    {
        await using var signIn = await ControllerSignIn.StartAsync("smartcard");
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
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePinCancel");
        await signIn.LoginActionAsync(action => !action.ShowPinUi);

        await signIn.Ui.InvokeAsync<object>("loginCertificate", ivan);
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePin", "0000");
        Assert.Contains("PIN", (await signIn.LoginActionAsync(action => action.ErrorMessage != null)).ErrorMessage);

        await signIn.Ui.InvokeAsync<object>("loginCertificate", ivan);
        await signIn.LoginActionAsync(action => action.ShowPinUi);
        await signIn.Ui.InvokeAsync<object>("loginCertificatePin", "1234");
        Assert.Equal("ivan", await signIn.SignedInUserAsync());
    }

    [Fact]
    public async Task RefreshReadsTheCertificateFolderAgain()
    {
        await using var signIn = await ControllerSignIn.StartAsync("smartcard", writeCertificates: false);
        await signIn.LoginActionAsync(action => action.Certificates?.Count == 0);

        signIn.Controller.WriteUserCertificates(signIn.CertificateFolder);
        await signIn.Ui.InvokeAsync<object>("loginCertificateRefresh");

        await signIn.LoginActionAsync(action => action.Certificates?.Count == 2);
    }

    [Fact]
    public void CachedPinSignsUntilRemovedAndOutlastsAReadOfTheStore()
    {
        string dataFolder = Directory.CreateTempSubdirectory("certificate-store-").FullName;
        using (var controller = ControllerStub.Start(0))
        {
            controller.WriteUserCertificates(Path.Combine(dataFolder, "certificates"));
        }

        var store = new FileCertificateStore(dataFolder);
        store.ReadCertificates().Single(certificate => certificate.Name.StartsWith("CN=ivan,")).Pin = new NetworkCredential("", "1234").SecurePassword;
        var provider = new CertificateProvider("smartcard")
        {
            SecureCertificate = store.ReadCertificates().Single(certificate => certificate.Name.StartsWith("CN=ivan,")),
            Challenge = "challenge",
        };

        Assert.Equal("challenge", provider.CreateAuthenticationContract(null).SignedData.Data);
        provider.SecureCertificate.RemoveCertificatePin();
        Assert.Throws<CryptographicException>(() => provider.CreateAuthenticationContract(null));
    }
}
