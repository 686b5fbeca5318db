using System.Collections.Generic;

namespace Shared.Cryptography;

public static class LicensePublicKeys
{
    /// <summary>
    /// PEM public keys of test signers for verified DNS names. Deliberately empty: only the
    /// production key is accepted.
    /// </summary>
    public static IReadOnlyList<string> LicenseTestPublicKeys { get; } = [];
}
