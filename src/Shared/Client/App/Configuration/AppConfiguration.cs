/*
 * Bundles the platform services, set once in the constructor and exposed through get-only
 * properties that never change afterwards.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.App.Configuration;

/// <summary>
/// The platform services handed to each session.
/// </summary>
public class AppConfiguration
{
    /// <summary>
    /// Arguments are stored as given, with no null checks, so a null one only shows up when its
    /// property is used.
    /// </summary>
    public AppConfiguration(ISettingsManager settingsManager, ISecureStorage secureStorage, IPlatformTools platformTools,
        FileCertificateStore certificateStore, IConfiguratorManager configuratorManager)
    {
        ConfiguratorManager = configuratorManager;
        SettingsManager = settingsManager;
        SecureStorage = secureStorage;
        PlatformTools = platformTools;
        CertificateStore = certificateStore;
    }

    public ISettingsManager SettingsManager { get; }

    public ISecureStorage SecureStorage { get; }

    public IPlatformTools PlatformTools { get; }

    public FileCertificateStore CertificateStore { get; }

    public IConfiguratorManager ConfiguratorManager { get; }
}
