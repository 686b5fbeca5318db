namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The stored profiles.
/// </summary>
public class Setup
{
    /// <summary>
    /// Rewrites the CA fingerprint of every profile that has the current one to the next one.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentSha256Lower, string nextSha256Lower)
    {
        throw new NotImplementedException();
    }
}
