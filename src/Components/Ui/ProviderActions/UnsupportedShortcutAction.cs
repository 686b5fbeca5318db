namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Tells the user that a shortcut could not be opened on this device. The UI dismisses it with
/// respondUnsupportedShortcut; as a not supported action it goes once deactivated.
/// </summary>
public class UnsupportedShortcutAction : UserAction
{
    private const string FixedId = "unsupported-shortcut";

    public UnsupportedShortcutAction(string source)
        : base(FixedId, $"The shortcut '{source}' cannot be opened on this device.", null, null, true)
    {
        NotSupported = true;
    }

    public override string ToString() => $"Message: {Message}";

    public override string Type => "unsupportedShortcut";
}
