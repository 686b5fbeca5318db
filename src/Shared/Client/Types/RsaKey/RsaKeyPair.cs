namespace Shared.Client.Types.RsaKey;

/// <summary>
/// An RSA key pair in PEM text.
/// </summary>
public class RsaKeyPair
{
    public RsaKeyPair(string publicKey, string privateKey)
    {
        PublicKey = publicKey;
        PrivateKey = privateKey;
    }

    public string PublicKey { get; }

    public string PrivateKey { get; }
}
