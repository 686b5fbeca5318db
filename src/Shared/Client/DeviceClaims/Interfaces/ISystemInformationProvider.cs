using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Facts about the device and its OS, supplied by the host.
/// </summary>
public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    IList<string> GetFilteredDnsSuffixes();

    /// <summary>
    /// The web client pushes these in from the browser.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
