using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts shown to the user; also saved with the log package.
/// </summary>
public class AppShortcutStore
{
    public AppShortcutStore()
    {
    }

    public AppShortcutStore(List<AppShortcut> shortcuts)
    {
        Shortcuts = shortcuts;
    }

    [JsonPropertyName("shortcuts")]
    public List<AppShortcut> Shortcuts { get; private set; } = [];

    public void Clear()
    {
        Shortcuts = [];
    }
}
