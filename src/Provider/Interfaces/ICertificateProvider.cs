/*
 * Holds the CA and VPN certificates, fetches them through fetchers and secure storage passed in on
 * each call, and tells listeners of every assignment through its two events. Because the fetcher
 * and storage come in as arguments, the provider keeps no reference to them between calls.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public interface ICertificateProvider
{
    string CaCertificate { get; set; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    string VpnCertificate { get; }

    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    void CleanLoginTokens();
    SpaConfig GetSpa(EntitlementToken entitlementToken);
    /// <summary>
    /// Reports the outcome as a bool, while CA retrieval hands back the certificate text itself.
    /// </summary>
    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
    void RemoveClientCertificate(ControllerUrl controllerUrl);

    /// <summary>
    /// Raised on every assignment of the VPN certificate.
    /// </summary>
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;

    /// <summary>
    /// Raised on every assignment of the CA certificate.
    /// </summary>
    event CaCertificateInfoUpdated OnCaCertificateUpdated;
}
