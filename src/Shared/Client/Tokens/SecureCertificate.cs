namespace Shared.Client.Tokens;

/// <summary>
/// A certificate in the device's store, with its cached PIN.
/// </summary>
public class SecureCertificate
{
    /// <summary>
    /// The thumbprint.
    /// </summary>
    public string Id { get; set; }

    public void RemoveCertificatePin() => throw new NotImplementedException();
}
