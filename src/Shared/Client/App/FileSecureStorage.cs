// Stands in for the OS keychain (the platform's credential vault): the entries are kept in plain
// JSON in one file in the data folder, so they outlast a restart, with no protection of their own.
using System.Text;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// Entries are kept by kind and name ("clientCertificate/NAME", ...). The blob of SaveFromBlob is
/// the file's JSON; with blob files (a web client's, whose UI keeps the blob between runs) it also
/// carries those files of the data folder as "file/NAME" entries.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    public const string FileName = "secure-storage.json";

    private const string CaCertificateKind = "caCertificate/";
    private const string NextCaCertificateKind = "nextCaCertificate/";
    private const string ClientCertificateKind = "clientCertificate/";
    private const string OnBoardingCookieKind = "onBoardingCookie/";
    private const string CredentialsKind = "credentials/";
    private const string OidcRefreshTokenKind = "oidcRefreshToken/";
    private const string FileKind = "file/";

    private readonly object _lock = new();
    private readonly string _path;
    private readonly string _dataFolder;
    private readonly string[] _blobFiles;
    private Dictionary<string, string> _entries;

    public FileSecureStorage(string dataFolder, params string[] blobFiles)
    {
        _path = Path.Combine(dataFolder, FileName);
        _dataFolder = dataFolder;
        _blobFiles = blobFiles;
        _entries = File.Exists(_path) ? File.ReadAllText(_path).ToObject<Dictionary<string, string>>() : [];
    }

    public event Action OnReload;

    public event Action OnSaved;

    /// <summary>
    /// A CA certificate is here only when one was migrated from a next CA certificate; the caller
    /// decides what a missing one means.
    /// </summary>
    public string FetchCaCertificate(string host, bool throwIfNotStoredInSystem) => Fetch(CaCertificateKind + host);

    public string FetchNextCaCertificate(string host) => Fetch(NextCaCertificateKind + host);

    public void StoreNextCaCertificate(string host, string certificate) => Store(NextCaCertificateKind + host, certificate);

    /// <summary>
    /// The next CA certificate replaces a stored current one, and the on-boarding cookies kept
    /// under the current CA's prefix move to the next one's.
    /// </summary>
    public void MigrateNextCaCertificate(string host, string currentPrefix, string nextPrefix)
    {
        lock (_lock)
        {
            if (_entries.Remove(NextCaCertificateKind + host, out string nextCaCertificate) &&
                _entries.ContainsKey(CaCertificateKind + host))
            {
                _entries[CaCertificateKind + host] = nextCaCertificate;
            }

            string currentCookiePrefix = OnBoardingCookieKind + currentPrefix;
            foreach (string key in _entries.Keys.Where(key => key.StartsWith(currentCookiePrefix, StringComparison.Ordinal)).ToList())
            {
                _entries.Remove(key, out string cookie);
                _entries[OnBoardingCookieKind + nextPrefix + key[currentCookiePrefix.Length..]] = cookie;
            }

            Save();
        }
    }

    public string FetchClientCertificate(string name) => Fetch(ClientCertificateKind + name);

    public void StoreClientCertificate(string name, string certificate) => Store(ClientCertificateKind + name, certificate);

    public void RemoveClientCertificate(string name) => Remove(ClientCertificateKind + name);

    public string FetchOnBoardingCookie(string key) => Fetch(OnBoardingCookieKind + key);

    public void StoreOnBoardingCookie(string key, string cookie) => Store(OnBoardingCookieKind + key, cookie);

    public Credentials FetchCredentials(string profileId)
    {
        Credentials credentials = Fetch(CredentialsKind + profileId)?.ToObject<Credentials>();
        if (credentials?.Password != null)
        {
            credentials.SecurePassword = new SecureBytes(Encoding.UTF8.GetBytes(credentials.Password));
        }

        return credentials;
    }

    public void StoreCredentials(string profileId, Credentials credentials)
    {
        var stored = new Credentials { Username = credentials.Username, Password = credentials.Password ?? credentials.SecurePassword?.ToPlainText() };
        Store(CredentialsKind + profileId, stored.ToJson());
    }

    public void RemoveCredentials(string profileId) => Remove(CredentialsKind + profileId);

    public void RemoveOidcRefreshToken(string identityProviderName) => Remove(OidcRefreshTokenKind + identityProviderName);

    public string ToBlob()
    {
        lock (_lock)
        {
            Dictionary<string, string> blob = new(_entries);
            foreach (string file in _blobFiles.Where(file => File.Exists(Path.Combine(_dataFolder, file))))
            {
                blob[FileKind + file] = File.ReadAllText(Path.Combine(_dataFolder, file));
            }

            return blob.ToJson();
        }
    }

    /// <summary>
    /// Replaces every entry and blob file with the blob's and raises OnReload.
    /// </summary>
    public void SaveFromBlob(string blob)
    {
        lock (_lock)
        {
            _entries = blob.ToObject<Dictionary<string, string>>();
            foreach (string file in _blobFiles)
            {
                string path = Path.Combine(_dataFolder, file);
                if (_entries.Remove(FileKind + file, out string content))
                {
                    File.WriteAllText(path, content);
                }
                else
                {
                    File.Delete(path);
                }
            }

            Save();
        }

        OnReload?.Invoke();
    }

    public void Wipe()
    {
        lock (_lock)
        {
            _entries.Clear();
            File.Delete(_path);
        }
    }

    private string Fetch(string key)
    {
        lock (_lock)
        {
            return _entries.GetValueOrDefault(key);
        }
    }

    private void Store(string key, string value)
    {
        lock (_lock)
        {
            _entries[key] = value;
            Save();
        }
    }

    private void Remove(string key)
    {
        lock (_lock)
        {
            if (_entries.Remove(key))
            {
                Save();
            }
        }
    }

    private void Save()
    {
        File.WriteAllText(_path, _entries.ToJson());
        OnSaved?.Invoke();
    }
}
