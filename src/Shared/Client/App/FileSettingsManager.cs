/*
 * Keeps the settings as a JsonObject in memory, loaded from one file at construction and again by
 * Reload. Typed properties go through Get and Set, which handle one key at a time; a missing key
 * or a JSON null reads as the type's default. Every Set rewrites the whole file and then raises
 * OnSaved, while Wipe and Reload raise nothing. One lock guards both the object and the file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;

namespace Shared.Client.App;

/// <summary>
/// The client's settings, kept in one JSON file in the data folder and written on every change.
/// </summary>
public class FileSettingsManager : ISettingsManager
{
    public const string FileName = "client-settings.json";

    private readonly object _lock = new();
    private readonly string _path;
    private JsonObject _values;

    public FileSettingsManager(string dataFolder, bool isService = false)
    {
        IsService = isService;
        _path = Path.Combine(dataFolder, FileName);
        // Loads at once; when no file exists yet, the settings start as an empty object.
        Reload();
    }

    public event Action OnSaved;

    public string Profile
    {
        get => Get<string>("profile");
        set => Set("profile", value);
    }

    public bool IsService { get; }

    public bool AutoStart
    {
        get => Get<bool>("autoStart");
        set => Set("autoStart", value);
    }

    public bool AutoSaml
    {
        get => Get<bool>("autoSaml");
        set => Set("autoSaml", value);
    }

    public bool PinCaching
    {
        get => Get<bool>("pinCaching");
        set => Set("pinCaching", value);
    }

    public bool NoIntroMessage
    {
        get => Get<bool>("noIntroMessage");
        set => Set("noIntroMessage", value);
    }

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        // A missing key gives an empty list rather than null, so callers can enumerate without a
        // check.
        get => Get<List<string>>("profilesControlledByAdminCollectives") ?? [];
        set => Set("profilesControlledByAdminCollectives", value);
    }

    public UiControllerSettingsContract UiControllerSettings
    {
        get => Get<UiControllerSettingsContract>("uiControllerSettings");
        set => Set("uiControllerSettings", value);
    }

    /// <summary>
    /// Not stored in the file: each instance starts with a 30-second connecting timeout.
    /// </summary>
    public TimeoutSettings TimeoutSettings { get; } = new() { ConnectingStatusTimeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Kept by collective; a message without a collective is kept under "".
    /// </summary>
    public void AddOrUpdateConfirmedMessageOfTheDay(string collective, string message)
    {
        Dictionary<string, string> confirmed = Get<Dictionary<string, string>>("confirmedMessagesOfTheDay") ?? [];
        // There is one entry per collective, so confirming "m2" for collective A replaces "m1",
        // after which IsMessageOfTheDayConfirmed(A, "m1") is false.
        confirmed[collective ?? ""] = message;
        Set("confirmedMessagesOfTheDay", confirmed);
    }

    public bool IsMessageOfTheDayConfirmed(string collective, string message) =>
        Get<Dictionary<string, string>>("confirmedMessagesOfTheDay")?.GetValueOrDefault(collective ?? "") == message;

    public void Wipe()
    {
        lock (_lock)
        {
            _values.Clear();
            // File.Delete does not throw when the file is already gone.
            File.Delete(_path);
        }
    }

    /// <summary>
    /// Reads the file again: a web client's storage blob may have replaced it.
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            // Invalid JSON makes Parse throw, and a root that is not a JSON object makes AsObject
            // throw.
            _values = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path))!.AsObject() : new JsonObject();
        }
    }

    private T Get<T>(string key)
    {
        lock (_lock)
        {
            return _values[key] is { } value ? value.Deserialize<T>() : default;
        }
    }

    private void Set<T>(string key, T value)
    {
        lock (_lock)
        {
            _values[key] = JsonSerializer.SerializeToNode(value);
            File.WriteAllText(_path, _values.ToJsonString());
        }

        // Raised after the lock is released, so handlers run without holding it.
        OnSaved?.Invoke();
    }
}
