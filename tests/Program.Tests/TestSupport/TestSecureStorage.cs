/*
 * Implements the secure storage interface but keeps only client certificates, in a dictionary
 * keyed by name. Every other fetch returns null and every other store or remove does nothing. Code
 * under test therefore sees no CA certificates, credentials or cookies.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Program.Tests.TestSupport;

/// <summary>
/// Client certificates in memory; everything else is empty.
/// </summary>
public class TestSecureStorage : ISecureStorage
{
    public Dictionary<string, string> ClientCertificates { get; } = [];

    public event Action OnReload;

    public string FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => null;
    public string FetchNextCaCertificate(string host) => null;
    public void StoreNextCaCertificate(string host, string certificate) { }
    public void MigrateNextCaCertificate(string host, string currentPrefix, string nextPrefix) { }
    /// <summary>
    /// An unknown name yields null, because GetValueOrDefault returns the default for a missing
    /// key.
    /// </summary>
    public string FetchClientCertificate(string name) => ClientCertificates.GetValueOrDefault(name);
    /// <summary>
    /// Storing under an existing name replaces the earlier certificate.
    /// </summary>
    public void StoreClientCertificate(string name, string certificate) => ClientCertificates[name] = certificate;
    public void RemoveClientCertificate(string name) => ClientCertificates.Remove(name);
    public string FetchOnBoardingCookie(string key) => null;
    public void StoreOnBoardingCookie(string key, string cookie) { }
    public Credentials FetchCredentials(string profileId) => null;
    public void StoreCredentials(string profileId, Credentials credentials) { }
    public void RemoveCredentials(string profileId) { }
    public void RemoveOidcRefreshToken(string identityProviderName) { }
    public void SaveFromBlob(string blob) { }
    public void Wipe() { }
}
