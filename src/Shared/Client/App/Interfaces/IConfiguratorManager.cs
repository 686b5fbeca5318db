using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Supplies preconfigured credentials when a service signs in for the user.
/// </summary>
public interface IConfiguratorManager
{
    Credentials? GetCredentials();
}
