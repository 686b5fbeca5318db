namespace Shared.Client.Resources.AuthenticationDisplayStrategy;

/// <summary>
/// The wording of sign-in messages for one kind of identity provider.
/// </summary>
public class AuthenticationDisplayMessages
{
    public string AuthenticationFailed { get; set; }
}
