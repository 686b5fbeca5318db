// Stands in for the operating system's certificate store: each .pem file in the folder
// "certificates" of the data folder holds a user certificate and its private key; a key in an
// encrypted PEM ("ENCRYPTED PRIVATE KEY") is protected by a PIN, its password.
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.App;

/// <summary>
/// A certificate read again keeps its object, and so its cached PIN.
/// </summary>
public class FileCertificateStore(string dataFolder)
{
    private readonly string _folder = Path.Combine(dataFolder, "certificates");
    private readonly Dictionary<string, SecureCertificate> _certificates = [];

    public List<SecureCertificate> ReadCertificates()
    {
        var certificates = new List<SecureCertificate>();
        if (!Directory.Exists(_folder))
        {
            return certificates;
        }

        lock (_certificates)
        {
            foreach (string path in Directory.GetFiles(_folder, "*.pem").Order())
            {
                try
                {
                    var certificate = new SecureCertificate(File.ReadAllText(path));
                    certificates.Add(_certificates.TryGetValue(certificate.Id, out var known) ? known : _certificates[certificate.Id] = certificate);
                }
                catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException)
                {
                    Log.Warn($"Skipping certificate file '{path}': {e.Message}");
                }
            }
        }

        return certificates;
    }
}
