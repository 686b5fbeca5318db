using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Offered on a group's fallback profile when a profile ranked above it can be reached again.
/// </summary>
public class ReconnectFallbackProfileAction : UserAction
{
    public ReconnectFallbackProfileAction(string primaryProfileName)
        : base("reconnect-fallback-profile", string.Format(DisplayMessages.ReconnectFallbackProfile, primaryProfileName), null, null, true)
    {
    }

    public override string Type => "reconnectFallbackProfile";
}
