using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Opens app shortcuts' URLs on this device.
/// </summary>
public class ShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string uri)
    {
        throw new NotImplementedException();
    }
}
