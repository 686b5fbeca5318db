using System;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts shown to the user; also saved with the log package.
/// </summary>
public class AppShortcutStore
{
    /// <summary>
    /// Forgets the shortcuts. None are kept yet: the apps of the entitlements are not read.
    /// </summary>
    public void Clear()
    {
    }
}
