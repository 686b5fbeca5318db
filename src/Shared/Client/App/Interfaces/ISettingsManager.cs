/*
 * Contract for the client's persistent settings: typed flags, the selected profile,
 * admin-controlled profiles, UI controller settings and per-collective message-of-the-day
 * confirmations. Wipe clears them all.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The client's persistent settings.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// The id of the selected profile.
    /// </summary>
    string Profile { get; set; }

    bool IsService { get; }

    bool AutoStart { get; set; }

    bool AutoSaml { get; set; }

    bool PinCaching { get; set; }

    bool NoIntroMessage { get; set; }

    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }

    UiControllerSettingsContract UiControllerSettings { get; set; }

    TimeoutSettings TimeoutSettings { get; }

    /// <summary>
    /// A null collective is accepted here and in IsMessageOfTheDayConfirmed.
    /// </summary>
    void AddOrUpdateConfirmedMessageOfTheDay(string? collective, string message);

    bool IsMessageOfTheDayConfirmed(string? collective, string message);

    void Wipe();
}
