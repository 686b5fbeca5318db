namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Runs the interactive part of an identity provider's sign-in, for background token renewal.
/// Created by UserActionLifeCycleLogic.CreateProviderHandler.
/// </summary>
public class ProviderHandler
{
}
