/*
 * Declares the callback types that pass between the UI layer and the logic. Most take no
 * arguments; the others carry an app id, a link with an optional app instance, a confirmed
 * message, a stored settings blob, or a logout's credential flag and error. Only
 * RefreshSelectedProfileDelegate returns a value, telling whether the refresh happened.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void AppTriggeredDelegate(string id);

public delegate void AppCancelledDelegate(string id);

public delegate void WeblinkActivatedDelegate(string url);

public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);

public delegate void SendCurrentStateDelegate();

public delegate void MessageOfTheDayConfirmedDelegate(string? collective, string message);

public delegate void ProcessingDoneDelegate();

public delegate void SuspendOrResumeDelegate();

public delegate void CleanUpStateDelegate();

public delegate void SendStoredSettingsDelegate(string? secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void ReadyDelegate();

public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);

/// <summary>
/// Returns true when the selected profile was refreshed.
/// </summary>
public delegate bool RefreshSelectedProfileDelegate();

public delegate void FinishProfileSwitchDelegate();
