using Shared.Client.Logic.Components.Profiles;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The stored profiles, kept as their URLs in profiles.json in the data folder.
/// </summary>
public class Setup
{
    private readonly string _filePath;

    public Setup(string dataFolder)
    {
        _filePath = Path.Combine(dataFolder, "profiles.json");
        Profiles = File.Exists(_filePath)
            ? File.ReadAllText(_filePath).ToObject<List<string>>().Select(Profile.FromUrl).ToList()
            : [];
    }

    public List<Profile> Profiles { get; }

    public void Save()
    {
        File.WriteAllText(_filePath, Profiles.Select(p => p.ToUrl()).ToList().ToJson(Serializer.IndentedJson));
    }

    /// <summary>
    /// Rewrites the CA fingerprint of every profile that has the current one to the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentSha256Lower, string nextSha256Lower)
    {
        throw new NotImplementedException();
    }
}
