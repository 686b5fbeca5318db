// Stand-in for a FIDO2 security key, a device the client asks to answer a controller's challenge.
// It holds one P-256 key, made at first use, and asks for its PIN (1234) on every use. It signs
// the challenge's UTF-8 bytes (ECDSA, SHA-256) and, for a registration, hands out its public key
// too. Attestation, credential ids and touch are not rebuilt, and the key lives only as long as
// the program.
using System.Security.Cryptography;
using System.Text;
using Shared.Utility.Json;

namespace Shared.Fido2;

public static class Fido2Authenticator
{
    private const string Pin = "1234";
    private static readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The JSON of a Fido2Answer, sent to the controller as the one-time password.
    /// </summary>
    public static string Answer(string challenge, bool isRegistrationFlow, string pin)
    {
        if (string.IsNullOrEmpty(pin))
        {
            throw new Fido2Exception("The security key asks for its PIN.", true);
        }

        if (pin != Pin)
        {
            throw new Fido2Exception("The PIN of the security key is wrong.", false);
        }

        lock (_key)
        {
            return new Fido2Answer
            {
                PublicKey = isRegistrationFlow ? Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) : null,
                Signature = Convert.ToBase64String(_key.SignData(Encoding.UTF8.GetBytes(challenge ?? ""), HashAlgorithmName.SHA256)),
            }.ToJson();
        }
    }
}
