/*
 * Onboarding logins reject service responses: ServiceResponseAsync throws
 * OnboardingProviderNotSupportedException unless a subclass overrides it.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;
using Shared.Utility.Json.Converters;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class OnboardingLoginAction : LoginAction
{
    public override Task ServiceResponseAsync(IConfiguratorManager configurationManager) => throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
}
