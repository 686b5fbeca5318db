namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// An identity provider that can keep the user signed in.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; }
}
