namespace Shared.Communication.Rpc.Fetcher.Factory;

public class AuthorizationHeader
{
    /// <summary>
    /// The whole value of the Authorization header, scheme included.
    /// </summary>
    public string Authorization { get; set; }
}
