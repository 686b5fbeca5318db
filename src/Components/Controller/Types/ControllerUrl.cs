namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The controller URL of a profile.
/// </summary>
public class ControllerUrl
{
    public ControllerUrl(Uri url)
    {
        Url = url;
    }

    public Uri Url { get; }

    public override string ToString() => Url?.ToString();
}
