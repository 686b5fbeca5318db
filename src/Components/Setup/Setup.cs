using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The stored profiles, kept as their URLs in profiles.json in the data folder, and the profile
/// configurations from controllers not applied yet, in profile-configurations.json.
/// </summary>
public class Setup
{
    public const string FileName = "profiles.json";

    private readonly string _filePath;
    private readonly string _configurationsPath;

    public Setup(string dataFolder)
    {
        _filePath = Path.Combine(dataFolder, FileName);
        _configurationsPath = Path.Combine(dataFolder, "profile-configurations.json");
        Profiles = LoadProfiles();
        ProfileConfigurations = File.Exists(_configurationsPath)
            ? File.ReadAllText(_configurationsPath).ToObject<Dictionary<string, ProfileSettingsContract>>()
            : [];
    }

    public List<Profile> Profiles { get; }

    public event Action OnSaved;

    /// <summary>
    /// The profiles as the file holds them now.
    /// </summary>
    public List<Profile> LoadProfiles() => File.Exists(_filePath)
        ? File.ReadAllText(_filePath).ToObject<List<string>>().Select(Profile.FromUrl).ToList()
        : [];

    /// <summary>
    /// By the CA fingerprint of the collective that sent them.
    /// </summary>
    public Dictionary<string, ProfileSettingsContract> ProfileConfigurations { get; }

    public void Save()
    {
        File.WriteAllText(_filePath, Profiles.Select(p => p.ToUrl()).ToList().ToJson(Serializer.IndentedJson));
        File.WriteAllText(_configurationsPath, ProfileConfigurations.ToJson(Serializer.IndentedJson));
        OnSaved?.Invoke();
    }

    /// <summary>
    /// Rewrites the CA fingerprint of every profile that has the current one to the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentSha256Lower, string nextSha256Lower)
    {
        lock (this)
        {
            Profiles.Where(profile => profile.CaFingerprint == currentSha256Lower).ToList()
                .ForEach(profile => profile.CaFingerprint = nextSha256Lower);
            Save();
        }
    }
}
