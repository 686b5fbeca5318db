using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The platform services handed to each session.
/// </summary>
public class AppConfiguration
{
    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools)
    {
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
        PlatformTools = platformTools;
    }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public IPlatformTools PlatformTools { get; }
}
