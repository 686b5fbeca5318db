namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through an external identity provider.
/// </summary>
public class SamlProvider(string name) : IdentityProvider(name)
{
}
