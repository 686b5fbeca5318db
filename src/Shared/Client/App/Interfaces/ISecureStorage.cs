using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The platform's store for credentials, certificates and cookies.
/// </summary>
public interface ISecureStorage
{
    /// <summary>
    /// Raised when the stored data was replaced from outside.
    /// </summary>
    event Action? OnReload;

    string FetchCaCertificate(string host, bool throwIfNotStoredInSystem);

    string FetchNextCaCertificate(string host);

    void StoreNextCaCertificate(string host, string certificate);

    void MigrateNextCaCertificate(string host, string currentPrefix, string nextPrefix);

    string FetchClientCertificate(string name);

    void StoreClientCertificate(string name, string certificate);

    void RemoveClientCertificate(string name);

    string FetchOnBoardingCookie(string key);

    void StoreOnBoardingCookie(string key, string cookie);

    /// <summary>
    /// The remembered credentials of a profile; null when none are stored.
    /// </summary>
    Credentials FetchCredentials(string profileId);

    void StoreCredentials(string profileId, Credentials credentials);

    void RemoveCredentials(string profileId);

    void RemoveOidcRefreshToken(string identityProviderName);

    void SaveFromBlob(string blob);

    void Wipe();
}
