/*
 * Callback taking the system temporary directory and returning an AppShortcutStore.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic;

public delegate AppShortcutStore SaveLogsDelegate(string systemTempDir);
