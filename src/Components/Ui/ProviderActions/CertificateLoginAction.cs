/*
 * Holds the certificate list, chosen certificate and PIN state of a certificate login; a service
 * response submits the action as it stands, without reading stored credentials.
 */
using System.Security;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CertificateLoginAction : AuthenticationLoginAction
{
    public List<SecureCertificate>? Certificates { get; set; }
    public SecureCertificate? SelectedCertificate { get; set; }
    public bool UsePinCaching { get; set; }
    public SecureString? Pin { get; set; }
    public bool ShowPinUi { get; set; }
    public bool CancelPinUi { get; set; }
    public bool CleanPin { get; set; }
    public bool Refresh { get; set; }

    /// <summary>
    /// Finds the certificate by Id; a null list or no match leaves SelectedCertificate null, and
    /// any change of Id, including to or from null, sets CleanPin.
    /// </summary>
    public void SetCertificateThumbprint(string certificateThumbprint)
    {
        var previousCertificateId = SelectedCertificate?.Id;
        SelectedCertificate = Certificates?.Find(cert => cert.Id == certificateThumbprint);
        if (previousCertificateId != SelectedCertificate?.Id)
        {
             CleanPin = true;
        }
    }

    public void SetCancelPin()
    {
        Pin = null;
        CancelPinUi = true;
    }

    public override Task ServiceResponseAsync(IConfiguratorManager configurationManager) => SubmitAsync();
}
