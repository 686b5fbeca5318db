namespace Shared.Client.Tokens;

/// <summary>
/// The claims token: the raw JWT and what it says about the user.
/// </summary>
public class ClaimsToken
{
    public string Token { get; set; }
    public ClaimsTokenInfo Info { get; set; }
}
