namespace Shared.Client.Logic.Provider.Interfaces;

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// Null when the controller signed nothing.
    /// </summary>
    string SignVpnCertificate(string rsaPublicKey);
}
