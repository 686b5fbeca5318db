namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// NoUpdate must stay the default, because CertificateProvider starts at it.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert,
}
