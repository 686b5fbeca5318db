using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Tells the user that a shortcut from the given source could not be opened.
/// </summary>
public class UnsupportedShortcutConsumable : IConsumable
{
    public UnsupportedShortcutConsumable(string source)
    {
        Source = source;
    }

    public string Source { get; }
}
