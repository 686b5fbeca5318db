/*
 * Tracks the device's usable unicast addresses per adapter and the DNS suffixes to decide whether
 * the client runs on a trusted network. Initialize records a baseline set of adapter addresses and
 * subscribes to OS address changes, which reset the check timer. On each ProcessAsync tick past
 * the timer, it compares a fresh address set with the stored one and raises OnIpAddressChange on a
 * difference. It then raises OnSuspendAsync once when the trusted suffix appears and OnResume once
 * when it disappears, with the _suspended flag preventing repeats.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class DeviceNetworkLogic(ITokenProvider tokenProvider, SiteStatusProvider siteStatusProvider, ISystemInformationProvider systemInformationProvider) : IDeviceNetworkLogic
{
    private readonly ITokenProvider _TokenProvider = tokenProvider;
    private readonly SiteStatusProvider _SiteStatusProvider = siteStatusProvider;
    private readonly ISystemInformationProvider _SystemInformationProvider = systemInformationProvider;
    /// <summary>
    /// Built in Inactive behavior; ProcessAsync restarts it with Normal behavior after each check
    /// that gets past the timer.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer = new(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    /// <summary>
    /// True after OnSuspendAsync has been raised and until OnResume is raised; it keeps each event
    /// from firing twice in a row.
    /// </summary>
    private bool _suspended = false;
    /// <summary>
    /// Null until Initialize runs; ProcessAsync dereferences it without a check, so Initialize must
    /// be called first.
    /// </summary>
    private HashSet<(string AdapterLower, string Ip)>? _adapterIps;
    /// <summary>
    /// Static, so the repeated-error check in IsDnsSuffixPresent is shared by every instance of
    /// this class, not kept per instance.
    /// </summary>
    private static string? _loggedErrorMessage = null;
    private const int NetworkCheckFrequency = 30;
    private NetworkChangeSubscription? _networkChangeSubscription;

    /// <summary>
    /// Start this signal when we are running from another network, not the trusted network.
    /// </summary>
    public event Func<Task>? OnSuspendAsync;

    /// <summary>
    /// Restart the connection from the logic component.
    /// </summary>
    public event Resume? OnResume;

    /// <summary>
    /// Event raised when the client detects that the device's IP address has been updated.
    /// </summary>
    public event IpAddressChange? OnIpAddressChange;

    public void Initialize()
    {
        Log.Debug($"Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");

        // The handler can run off the calling thread and only resets the timer; the address
        // comparison itself happens in ProcessAsync.
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Returns an empty set if enumeration throws, which ProcessAsync treats as no information
    /// rather than a change.
    /// </summary>
    private HashSet<(string AdapterLower, string Ip)> GetValidAdapterIps()
    {
        try
        {
            HashSet<(string AdapterLower, string Ip)> adapterInput = [];
            foreach (NetworkInterface networkInterface in _SystemInformationProvider.GetFilteredNetworkInterfaces())
            {
                Log.Debug($"Checking adapter {networkInterface.Name}.");
                // Keyed on the lowercased Description, not on Name, so adapters whose descriptions
                // differ only by letter case produce the same key.
                string adapterNameLower = networkInterface.Description.ToLower();

                // The device must be up
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }

                // Process whole set of unicast addresses for this network interface
                foreach (UnicastIPAddressInformation addressInfo in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    Log.Debug($"Processing address {addressInfo.Address} for adapter {networkInterface.Name}.");
                    byte[] addressBytes = addressInfo.Address.GetAddressBytes();
                    string ipString = addressInfo.Address.ToString();

                    if (addressInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Ipv4
                        if (ipString.StartsWith("0.") || ipString.StartsWith("127.") ||
                            ipString.StartsWith("169.254.") || ipString == "255.255.255.255")
                        {
                            // ignored loopback, invalid
                            continue;
                        }

                        if ((addressBytes[0] & 0xf0) == 0xe0)
                        {
                            // multicast address
                            continue;
                        }
                    }
                    else if (addressInfo.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // Ipv6
                        if (addressBytes.All(x => x == 0) || ipString == "::1" ||
                            addressBytes[0] == 0xfe && (addressBytes[1] & 0xc0) == 0x80 ||
                            ipString.StartsWith("2001::"))
                        {
                            // ignored, there is no sense in looking to it
                            continue;
                        }
                    }
                    else
                    {
                        // Address families other than IPv4 and IPv6 are skipped.
                        continue;
                    }

                    _ = adapterInput.Add((adapterNameLower, ipString));
                }
            }
            return adapterInput;
        }
        catch (Exception exception)
        {
            Log.Warn($"GetValidAdapterIps exception: {exception}");
        }
        return [];
    }

    public async Task ProcessAsync(Time? currentTime)
    {
        // Returns early while the site reports suspended and this component has not suspended
        // itself, so neither the timer nor the addresses are checked in that state.
        if (_SiteStatusProvider.Suspended && !_suspended)
        {
            // If the site is suspended, we don't need to process it.
            return;
        }
        else if (_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime!) is false)
        {
            return;
        }

        HashSet<(string AdapterLower, string Ip)> adapterInput = GetValidAdapterIps();
        // An empty fresh set is ignored, so the stored set is kept and no event is raised when no
        // usable address is found or enumeration failed.
        if (adapterInput.Any() && _adapterIps!.SetEquals(adapterInput) is false)
        {
            Log.Info($"Device IP address has changed.\nBefore: {string.Join(", ", _adapterIps)}\nAfter: {string.Join(", ", adapterInput)}");
            _adapterIps = adapterInput;

            OnIpAddressChange?.Invoke();
        }

        // The timer restarts before the DNS check, so a slow or failing suffix check does not
        // shorten the next interval.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime!, RetryTimer.Behavior.Normal);

        string? trustedDnsSuffix = _TokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
        // Suffix matching is logged only while not suspended, which keeps the log quiet during
        // repeated checks on a trusted network.
        bool logWhatYouFind = _suspended is false;
        if (IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind))
        {
            if (_suspended is true)
            {
                return;
            }
            Log.Info($"Running on a trusted network. Suspending.");
            // All suspend handlers are awaited before _suspended is set, so the flag reflects a
            // completed suspend.
            await AsyncEvent.InvokeAsync(OnSuspendAsync).ConfigureAwait(false);
            _suspended = true;
        }
        else if (_suspended is true)
        {
            Log.Info($"Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind)
    {
        try
        {
            IList<string> currentDnsSuffixes = _SystemInformationProvider.GetFilteredDnsSuffixes();
            return currentDnsSuffixes.ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception exception)
        {
            string errorMessage = "Error when trying to check if DnsSuffix is set to verify if running in a trusted network. " + exception.Message;
            // Logs a new error at Warn and the same message again at Debug only; a different
            // message replaces the remembered one.
            if (errorMessage != _loggedErrorMessage)
            {
                _loggedErrorMessage = errorMessage;
                Log.Warn(errorMessage);
            }
            else
            {
                Log.Debug(errorMessage);
            }
            return false;
        }
    }

    private void ResetTimer()
    {
        _checkDeviceNetworkRetryTimer.Reset();
        // Resetting and adding a 3-unit buffer makes the next check depend on the time of the
        // address change rather than on the last regular check.
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3d);
    }

    public void Dispose()
    {
        _networkChangeSubscription?.Dispose();
    }
}
