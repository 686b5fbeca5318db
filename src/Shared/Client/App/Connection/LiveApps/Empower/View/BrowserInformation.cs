namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The browser details a web UI sends with systemInformation. Nothing reads its fields; it is
/// handed on as it came.
/// </summary>
public class BrowserInformation
{
}
