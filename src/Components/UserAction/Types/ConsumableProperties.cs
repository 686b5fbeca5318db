namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Shared by all remedies from one control channel receiver.
/// </summary>
public class ConsumableProperties
{
}
