/*
 * Holds the client's CA and VPN certificates as strings and raises the matching update event on
 * every assignment. CA retrieval checks secure storage by controller host first and asks the
 * controller only when nothing is stored and the caller allows it. VPN retrieval reuses the stored
 * client certificate unless a forced VPN update is flagged; otherwise it generates a key pair, has
 * the fetcher sign the public key, and stores the combined result. RetrieveVpnCertificate and
 * RemoveClientCertificate both read the distinguished name from the shared token provider's claims
 * token.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    #region Private members

    private ISecureStorage SecureStorage { get; }
    private ITokenProvider TokenProvider { get; }
    /// <summary>
    /// The SSL provider generates the key pair and later merges it with the controller-signed
    /// certificate in RetrieveVpnCertificate.
    /// </summary>
    private ISslProvider SslProvider { get; }

    /// <summary>
    /// Backing fields exist so the property setters can fire the update events after each change.
    /// </summary>
    private string? _caCertificate;
    private string? _vpnCertificate;

    #endregion

    #region Constructor

    /// <summary>
    /// Convenience overload that builds its own SslProvider; the three-argument constructor lets
    /// callers supply a different ISslProvider.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    { }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        SecureStorage = secureStorage;
        TokenProvider = tokenProvider;
        SslProvider = sslProvider;
    }

    #endregion

    #region Public properties

    /// <summary>
    /// CA certificate.
    /// </summary>
    public string? CaCertificate
    {
        get => _caCertificate;
        // The event fires on every set, including null and unchanged values, because no comparison
        // is made first.
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// CA certificate information acquisition flag.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    /// <summary>
    /// VPN certificate.
    /// </summary>
    public string? VpnCertificate
    {
        get => _vpnCertificate;
        // Only RetrieveVpnCertificate and CleanLoginTokens assign this, so each of them also
        // raises OnVpnCertificateUpdated.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    #endregion

    #region Public methods

    /// <summary>
    ///     Retrieves the CA certificate from the given controller instance.
    /// </summary>
    public string? RetrieveCaCertificate(ControllerUrl controllerUrl,
                                         ICaCertificateFetcher fetcher,
                                         ISecureStorage storage,
                                         bool throwIfNotStoredInSystem)
    {
        // Storage is keyed by the controller's host name only, so two controller URLs on the same
        // host share one stored CA certificate.
        string? caCertificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(caCertificate))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = caCertificate;
            // Returns null on a storage hit, so a non-null return value means the certificate was
            // freshly fetched from the controller.
            return null;
        }

        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            // When the caller requires the certificate to already be stored, a missing one aborts
            // the connection with an exception instead of falling back to the controller.
            throw new CertificateInvalidException(circuitBreakerReset: false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        // The fetched value is assigned through the property, which raises OnCaCertificateUpdated,
        // and is then returned to the caller.
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);

        return CaCertificate;
    }

    /// <summary>
    /// Retrieves the Next CA certificate from the given controller instance.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            // Only HttpNotFoundException is treated as "no next certificate"; any other failure
            // from the fetcher or from storage propagates to the caller.
            string? nextCaCertificate = fetcher.GetNextCaCertificate();

            Log.Info("Received a next CA certificate. Storing it.");
            // Unlike RetrieveCaCertificate, this writes to the injected SecureStorage rather than
            // to a storage passed in by the caller.
            SecureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    /// <summary>
    ///     Clears the VPN certificate. This should be done when logging out.
    /// </summary>
    public void CleanLoginTokens()
    {
        // Setting null still raises OnVpnCertificateUpdated, so listeners are told that the
        // certificate is gone.
        VpnCertificate = null;
    }

    /// <summary>
    ///     Gets spa config.
    /// </summary>
    /// <param name="entitlementToken">Current entitlement token.</param>
    /// <returns>Returns built SpaConfig.</returns>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spaConfig = new SpaConfig();

        // Without a SPA key, the returned config keeps its defaults; with one, the name falls back
        // to the site Id when no key name is given.
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spaConfig.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spaConfig.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spaConfig;
    }

    /// <summary>
    ///     Retrieves VPN certificate either from storage or via controller.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher,
                                       ISecureStorage storage,
                                       string storageName)
    {
        // Requires a claims token to be present; the null-forgiving operator means a missing token
        // throws here.
        string distinguishedName = TokenProvider.ClaimsToken!.Info.DistinguishedName;
        string storedCertificate = storage.FetchClientCertificate(storageName);

        // A stored certificate is reused unless the force flag is VpnCert; for example, a stored
        // certificate with flag NoUpdate returns true without contacting the controller.
        if (!string.IsNullOrEmpty(storedCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = storedCertificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");

            return true;
        }

        // The message depends on the in-memory certificate, not on the stored one, so a first call
        // after startup always logs the "not found" wording.
        Log.Info(VpnCertificate == null
            ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
            : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");

        RsaKeyPair keyPair = SslProvider.GenerateKeyPair();

        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(keyPair.PublicKey, out string? newCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            // On a signing failure, the stored certificate, possibly empty, is restored, and the
            // force flag stays set so the next call tries again.
            VpnCertificate = storedCertificate;

            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(newCertificate!);

        // The force flag is cleared only after a successful signing, never on the failure path
        // above.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;

        Log.Info($"VPN certificate retrieved for {distinguishedName}.");
        // The value persisted under storageName is the provider's combination of the key pair and
        // the signed certificate, which is what later calls read back.
        VpnCertificate = SslProvider.CreateCertificate(keyPair, newCertificate!);
        storage.StoreClientCertificate(storageName, VpnCertificate);

        return true;
    }

    /// <summary>
    ///     Fetches a VPN certificate from the controller via HTTP.
    /// </summary>
    /// <param name="rsaPublicKey">Public key of the client.</param>
    /// <param name="vpnCertificate">The retrieved client certificate.</param>
    /// <param name="fetcher">The fetcher for the VPN certificates.</param>
    /// <returns>True if the vpn cert was successfully signed, false otherwise.</returns>
    private static bool SignVpnCertificate(
        string rsaPublicKey,
        out string? vpnCertificate,
        IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        // A null response from the fetcher is the only failure signal here; exceptions from the
        // fetcher are not caught.
        return vpnCertificate != null;
    }

    /// <summary>
    ///     Removes the client certificate from the secure storage
    /// </summary>
    /// <param name="controllerUrl">The controller url</param>
    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name from, so
        // nothing is removed.
        if (TokenProvider.ClaimsToken == null)
        {
            return;
        }

        string certName = ControllerCertificate
            .CreateCertificateStorageName(controllerUrl, TokenProvider.ClaimsToken.Info.DistinguishedName);

        SecureStorage.RemoveClientCertificate(certName);
    }

    #endregion

    #region Events

    /// <inheritdoc />
    public event VpnCertificateInfoUpdated? OnVpnCertificateUpdated;

    /// <inheritdoc />
    public event CaCertificateInfoUpdated? OnCaCertificateUpdated;

    #endregion
}
