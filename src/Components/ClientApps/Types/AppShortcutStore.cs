using System;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts shown to the user; also saved with the log package.
/// </summary>
public class AppShortcutStore
{
    public void Clear()
    {
        throw new NotImplementedException();
    }
}
