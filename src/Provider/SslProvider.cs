using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider;

public class SslProvider : ISslProvider
{
    public RsaKeyPair GenerateKeyPair() => throw new NotImplementedException();

    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate) => throw new NotImplementedException();
}
