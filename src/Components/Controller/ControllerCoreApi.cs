/*
 * Wraps a single IControllerFetcher for one controller. Initialize replaces it with a connected
 * ControllerFetcher built on a RestFetcher that pins the given CA. GetCaCertificate works alone
 * without a pinned CA. The override-source-IP provider feeds each fetcher a source address and
 * resets the live connection when it changes. The API version and connection timeout are shared by
 * every fetcher it builds. All other calls pass straight through to the current fetcher.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Owns the ControllerFetcher of one controller and hands every call to it.
/// </summary>
public class ControllerCoreApi
{
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    /// <summary>
    /// Null until Connect succeeds and again after CleanUp. IsInitialized reads exactly this field.
    /// </summary>
    private IControllerFetcher _fetcher;

    /// <summary>
    /// Sent with every request; ReinitializeFetcher changes it when the controller asks for another.
    /// </summary>
    private int _apiVersion = 1;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // Attached once here. Before Initialize or after CleanUp, the ?. in ResetConnection turns
        // an update into a no-op.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    public bool IsInitialized => _fetcher != null;

    public ControllerUrl ControllerUrl { get; private set; }

    public void CleanUp()
    {
        // Disposes and drops the fetcher. Only a later Initialize creates a new one.
        _fetcher?.Dispose();
        _fetcher = null;
    }

    public void ResetConnection() => _fetcher?.ResetConnection();

    /// <summary>
    /// Connects with the CA pinned; on failure the API stays uninitialized.
    /// </summary>
    public void Initialize(ControllerUrl controllerUrl, string caCertificate)
    {
        // The old fetcher is disposed first, so a failed connect does not leave the previous
        // controller's fetcher in place. ControllerUrl already names the new controller either
        // way.
        CleanUp();
        ControllerUrl = controllerUrl;
        var fetcher = CreateFetcher(controllerUrl, caCertificate);
        try
        {
            fetcher.Connect();
        }
        catch
        {
            // The unconnected fetcher is disposed before the rethrow reaches the caller. _fetcher
            // is assigned only after Connect returns.
            fetcher.Dispose();
            throw;
        }

        _fetcher = fetcher;
    }

    public void ReinitializeFetcher(ControllerUrl controllerUrl, int apiVersion, string caCertificate)
    {
        // Stored before Initialize because CreateFetcher reads it. It also stays in effect for
        // later fetchers, including the one built by GetCaCertificate.
        _apiVersion = apiVersion;
        Initialize(controllerUrl, caCertificate);
    }

    /// <summary>
    /// Works before Initialize: the CA is not pinned yet, and the caller checks its fingerprint.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // A separate, short-lived fetcher: _fetcher is neither used nor replaced, and using
        // disposes this one on return or on an exception.
        using var fetcher = CreateFetcher(controllerUrl, null);
        return fetcher.GetCaCertificate();
    }

    /// <summary>
    /// The source IP is passed as a lambda, so its value is read whenever the fetcher invokes it,
    /// not when the fetcher is built. The URL's host is passed separately.
    /// </summary>
    private ControllerFetcher CreateFetcher(ControllerUrl controllerUrl, string caCertificate) =>
        new(new RestFetcher(controllerUrl.Url, caCertificate, _connectionTimeout, () => _overrideSrcIpProvider.OverrideSrcIp, _apiVersion),
            controllerUrl.Url.Host);

    /// <summary>
    /// From here on, calls use _fetcher without a null check. They need a successful Initialize and
    /// throw NullReferenceException otherwise.
    /// </summary>
    public ProviderNameObject GetIdentityProviderByName(string name) => _fetcher.GetProviderByName(name);

    public ProviderNameObject GetIdentityProviderById(Guid id) => _fetcher.GetProviderById(id);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        _fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    /// <summary>
    /// A certificate provider whose challenge is used signs a fresh one from the provider's
    /// description, as a renewal needs.
    /// </summary>
    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
    {
        // Only a CertificateProvider whose Challenge is null gets one. The challenge is looked up
        // by name and stored on the provider object itself, so a later call with it already set
        // sends that one.
        if (provider is IdentityProviders.CertificateProvider { Challenge: null } certificateProvider)
        {
            certificateProvider.Challenge = _fetcher.GetProviderByName(provider.Name).Challenge;
        }

        return _fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken) =>
        _fetcher.Authorize(claimsToken, deviceClaimsToken);

    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => _fetcher.RefreshClaimsToken(claimsToken);

    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password) =>
        _fetcher.InitializeOtpSeed(claimsToken, providerId, password);

    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) =>
        _fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string state, int timeout) =>
        _fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, state, timeout);

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) =>
        _fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) =>
        _fetcher.GetEnterPasswordClaimsToken(claimsToken, info);

    public Task UploadLogsAsync(ClaimsToken claimsToken, string zipPath, string id, string hostname) =>
        _fetcher.UploadLogsAsync(claimsToken, zipPath, id, hostname);

    public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => _fetcher.SignVpnCertificate(claimsToken, publicKey);

    public string GetNextCaCertificate(ClaimsToken claimsToken) => _fetcher.GetNextCaCertificate(claimsToken);

    public void Logout(ClaimsToken claimsToken) => _fetcher.Logout(claimsToken);
}
