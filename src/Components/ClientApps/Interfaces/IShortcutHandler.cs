using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

/// <summary>
/// Opens an app shortcut's URL on this device.
/// </summary>
public interface IShortcutHandler
{
    event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    /// False when this handler cannot open the URL.
    /// </summary>
    bool HandleUrl(string uri);
}
