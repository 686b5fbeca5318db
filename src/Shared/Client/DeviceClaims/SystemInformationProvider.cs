using System.Net.NetworkInformation;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Facts about this device. A web UI pushes its browser's facts in with SetWebInformation.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    public DeviceInfo DeviceInfo { get; } = new();

    public string Locale { get; private set; }

    public string Os { get; private set; }

    public string DeviceId { get; private set; }

    public object Browser { get; private set; }

    /// <summary>
    /// The machine's network interfaces but the loopback.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
    }

    /// <summary>
    /// The DNS suffixes of the interfaces that are up, each once.
    /// </summary>
    public IList<string> GetFilteredDnsSuffixes()
    {
        return GetFilteredNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n => n.GetIPProperties().DnsSuffix)
            .Where(suffix => !string.IsNullOrEmpty(suffix))
            .Distinct()
            .ToList();
    }

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        Locale = locale;
        Os = os;
        DeviceId = deviceId;
        Browser = browser;
    }
}
