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

    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
    {
        throw new NotImplementedException();
    }

    public IList<string> GetFilteredDnsSuffixes()
    {
        throw new NotImplementedException();
    }

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        Locale = locale;
        Os = os;
        DeviceId = deviceId;
        Browser = browser;
    }
}
