namespace Shared.Client.App.Connection;

/// <summary>
/// What the UI sends with "ready": its auto-login choice and the stored settings blob, if any.
/// </summary>
public class ReadyParams
{
    public bool AutoLogin { get; set; }
    public string StoredSettingsBlob { get; set; }
}
