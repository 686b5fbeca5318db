// Stands in for the OS, which opens an app shortcut's URL with the program registered for it:
// this one opens only web addresses (http and https), by reporting them to the UI as a weblink.
// Any other URL (rdp://, ssh://, a file) it cannot open.
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// Opens app shortcuts' URLs on this device.
/// </summary>
public class ShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
        {
            Log.Info($"No program on this device opens '{uri}'.");
            return false;
        }

        WeblinkActivated?.Invoke(uri);
        return true;
    }
}
