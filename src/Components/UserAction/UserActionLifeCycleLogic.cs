/*
 * Consumables and gateway remedies become actions requested from the action center. ProcessAsync
 * is the other half and is called again and again. It expires renewal second-factor prompts past
 * their deadline. For each submitted prompt it starts one background check, keyed by the action in
 * _checks. When a check has finished, ProcessAsync removes the prompt, asks again with the error,
 * or sends a SAML link. Renewal prompts are registered in _renewalMfas when they are created, so
 * that CreateCheck sends their answers to the onboarding validation instead of the remedy OTP
 * validation.
 */
using System.Net;
using System.Security;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Fido2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns consumables (events from the controller, the gateways and the session) into prompts in
/// the action center and follows them until they are answered or removed. A submitted answer to a
/// remedy is checked with the controller in the background; once it is accepted, the prompt goes
/// with every prompt of its one-of groups, and a refused one waits again with the error message.
/// </summary>
public class UserActionLifeCycleLogic(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider)
    : IRemedyConsumer, IAsyncDisposable
{
    /// <summary>
    /// At most one running check per action, keyed by the action instance. While an entry exists,
    /// ProcessAsync starts no second check for that prompt, and the entry goes only once its result
    /// is applied or the object is disposed.
    /// </summary>
    private readonly Dictionary<Ui.ProviderActions.UserAction, Task<ErrorMessage?>> _checks = [];
    /// <summary>
    /// Renewal second-factor prompts with their consumable and UTC deadline. The deadline is
    /// DateTime.MaxValue when the seed gives no positive timeout. Entries go once the prompt is no
    /// longer pending or the deadline has passed.
    /// </summary>
    private readonly Dictionary<OtpAction, (RenewalMfaConsumable Renewal, DateTime Deadline)> _renewalMfas = [];
    /// <summary>
    /// Set only by CreateProviderHandler; a TokenRenewalConsumable dereferences it with the
    /// null-forgiving operator, so a handler must have been created before one arrives.
    /// </summary>
    private ProviderHandler? _providerHandler;

    /// <summary>
    /// The message of the day, the password warning, an unsupported shortcut and the profile
    /// configuration become their actions; a token renewal is the provider handler's prompt.
    /// </summary>
    public Task ConsumeAsync(IConsumable consumable) => consumable switch
    {
        MotdConsumable motd => actionCenter.RequestNewInputAsync(new MessageOfTheDayAction(motd.ControllerHost, motd.MessageOfTheDay)),
        PasswordWarningConsumable warning => actionCenter.RequestNewInputAsync(new PasswordExpirationAction(warning.Message, warning.Expires)),
        UnsupportedShortcutConsumable unsupported => actionCenter.RequestNewInputAsync(new UnsupportedShortcutAction(unsupported.Source)),
        ProfileConfigurationUpdateConsumable update => actionCenter.RequestNewInputAsync(new ProfileConfigurationUpdateAction(update.ApplyProfileConfiguration)),
        TokenRenewalConsumable renewal => _providerHandler!.StartRenewalAsync(renewal.OnDone),
        RenewalMfaConsumable renewalMfa => RequestRenewalMfaAsync(renewalMfa),
        _ => throw new NotImplementedException(),
    };

    /// <summary>
    /// Each consumable is awaited before the next, so prompts are requested in the sequence's
    /// order, and the first one that throws stops the rest.
    /// </summary>
    public async Task ConsumeAsync(IEnumerable<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A gateway repeats its remedies on each authorization: one whose prompt is pending only adds
    /// its group to it.
    /// </summary>
    public async Task ConsumeAsync(Remedy remedy, ConsumableProperties consumableProperties)
    {
        // Lookup by action identifier; a remedy whose prompt is still pending is never turned into
        // a second prompt. For example, the same remedy from two gateways with groups A and B
        // gives one prompt whose GroupIds hold A and B.
        if (actionCenter.GetUserActionFromId(remedy.ActionIdentifier) is { } pending)
        {
            // A null group and a group already listed are not added, so the list holds no
            // duplicates.
            if (remedy.GroupId is not null && !pending.GroupIds.Contains(remedy.GroupId))
            {
                pending.GroupIds.Add(remedy.GroupId);
            }

            return;
        }

        // The switch arms are tried top to bottom. A password remedy becomes a certificate prompt
        // only for a certificate provider holding a secure certificate, becomes an external prompt
        // for a SAML provider, and otherwise becomes a credentials prompt. Unknown remedy types
        // give null.
        Ui.ProviderActions.UserAction? action = remedy switch
        {
            RemedyDisplayMessage => new DisplayMessageAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId),
            RemedyReason reason => new ReasonAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, reason.RemedyProperties),
            RemedyEnterPassword password when identityProvider is CertificateProvider { SecureCertificate: { } certificate } =>
                CreateCertificateAction(password, certificate),
            RemedyEnterPassword password when identityProvider is SamlProvider =>
                new EnterPasswordExternalAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, password.RemedyProperties, identityProvider.Name),
            RemedyEnterPassword password => new EnterPasswordCredentialsAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, password.RemedyProperties),
            RemedyOtp otp => CreateOtpAction(otp),
            _ => null,
        };

        // Null comes from an unknown remedy or from an OTP seed that could not be initialized; in
        // both cases nothing is shown.
        if (action is not null)
        {
            await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The second factor of a claims token's renewal; a seed that cannot be had is the
    /// generating timeout, and no good answer within the seed's timeout the prompt's.
    /// </summary>
    private async Task RequestRenewalMfaAsync(RenewalMfaConsumable renewal)
    {
        IOtpSeed seed;
        try
        {
            // Any exception other than ErrorMessageException is not caught here and reaches the
            // caller of ConsumeAsync.
            seed = remedyActionHandler.InitializeOnBoardingOtpSeed(identityProvider);
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"The second factor of the claims token's renewal could not be initialized: {e.Message}");
            // The generating-timeout callback is awaited first, then OnTimeout is called, and no
            // prompt is created.
            await renewal.OnOtpGeneratingTimeout().ConfigureAwait(false);
            renewal.OnTimeout();
            return;
        }

        // Every renewal prompt uses the fixed id "renewal-mfa" with no group and no remedy
        // properties. Any seed that is neither push nor FIDO2 becomes a code prompt.
        OtpAction action = seed switch
        {
            PushOtp => new MfaPushAction("renewal-mfa", renewal.OtpMessage, null, null, seed),
            FIDO2Otp => new MfaFido2Action("renewal-mfa", renewal.OtpMessage, null, null, seed),
            _ => new MfaCodeAction("renewal-mfa", renewal.OtpMessage, null, null, seed),
        };
        // The timeout is in seconds. For example, 60 at 12:00:00 UTC gives a deadline of 12:01:00.
        // A seed without a timeout, or a timeout of zero or less, gives DateTime.MaxValue, so the
        // prompt never expires.
        int timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0;
        // It is registered before the prompt is requested, so any answer to it is routed by
        // CreateCheck to CheckRenewalOtpAsync.
        _renewalMfas[action] = (renewal, timeout > 0 ? DateTime.UtcNow.AddSeconds(timeout) : DateTime.MaxValue);
        await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
    }

    /// <summary>
    /// The signed-in certificate answers with its signature of a fresh challenge, asking for the
    /// PIN when its key needs one and none is cached.
    /// </summary>
    private Ui.ProviderActions.UserAction CreateCertificateAction(RemedyEnterPassword remedy, SecureCertificate certificate)
    {
        // The challenge is fetched by the provider's name at each call. Signing therefore happens
        // when the check runs in the background, not when the prompt is built.
        SignedData Sign(SecureString pin) => certificate.Sign(remedyActionHandler.FetchIdentityProviderByName(identityProvider.Name).Challenge, pin);

        // The PIN is asked for only when the key requires one and none is cached. Otherwise the
        // cached Pin is used as it is. A typed PIN string is wrapped into a SecureString through
        // NetworkCredential before signing.
        return certificate.RequiresPin && certificate.Pin == null
            ? new EnterPasswordCertificatePinAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, remedy.RemedyProperties,
                pin => Sign(new NetworkCredential(string.Empty, pin).SecurePassword))
            : new EnterPasswordCertificateAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, remedy.RemedyProperties,
                () => Sign(certificate.Pin));
    }

    private OtpAction? CreateOtpAction(RemedyOtp remedy)
    {
        // A seed that cannot be initialized is logged, and no prompt is created for this remedy.
        if (!remedyActionHandler.InitializeOtpSeed(identityProvider, remedy.RemedyProperties.ProviderId, out IOtpSeed seed))
        {
            Log.Warn($"The OTP of '{remedy.RemedyProperties}' could not be initialized; the gateway asks again.");
            return null;
        }

        // This is the same mapping as for a renewal, but the prompt takes the remedy's id, group
        // and properties.
        return seed switch
        {
            PushOtp => new MfaPushAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, remedy.RemedyProperties, seed),
            FIDO2Otp => new MfaFido2Action(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, remedy.RemedyProperties, seed),
            _ => new MfaCodeAction(remedy.ActionIdentifier, remedy.Message, remedy.GroupId, remedy.RemedyProperties, seed),
        };
    }

    /// <summary>
    /// Removes every pending request of the given action type.
    /// </summary>
    public async Task RemoveRequestsAsync(Type actionType)
    {
        // IsInstanceOfType also matches subclasses, so passing OtpAction removes push, FIDO2 and
        // code prompts alike.
        foreach (var action in actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts the check of each newly submitted answer and applies the checks that ended.
    /// </summary>
    public async Task ProcessAsync()
    {
        // A snapshot of the pending prompts is taken for the renewal pass; the second loop reads
        // them again after the timeouts have removed some.
        var pending = actionCenter.GetPendingConsumerActions();
        // ToList copies the entries so that they can be removed from the dictionary during the
        // loop.
        foreach (var (action, (renewal, deadline)) in _renewalMfas.ToList())
        {
            // An entry goes once its prompt has been answered or removed, or once the deadline has
            // passed, so each timeout below fires at most once.
            if (!pending.Contains(action) || DateTime.UtcNow > deadline)
            {
                _renewalMfas.Remove(action);
            }

            // Only a prompt that is still pending and is not being checked is timed out. A prompt
            // whose answer is already being checked keeps its prompt until that check's result is
            // applied.
            if (pending.Contains(action) && DateTime.UtcNow > deadline && !_checks.ContainsKey(action))
            {
                Log.Warn("The second factor of the claims token's renewal was not answered in time.");
                await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
                renewal.OnTimeout();
            }
        }

        // The pending list is read again because the timeouts above may have removed prompts.
        foreach (var action in actionCenter.GetPendingConsumerActions().OfType<Ui.ProviderActions.UserAction>())
        {
            // A prompt type without a check, such as the message of the day, stays submitted and
            // untouched.
            if (action.State == ActionState.SUBMITTED && !_checks.ContainsKey(action) && CreateCheck(action) is { } check)
            {
                // Task.Run keeps slow network validation off the processing loop. RunCheckAsync
                // turns every exception into an ErrorMessage, so these tasks never fault.
                _checks[action] = Task.Run(() => RunCheckAsync(check));
            }
        }

        // ToList snapshots the finished checks because the loop removes them from _checks.
        foreach (var (action, check) in _checks.Where(entry => entry.Value.IsCompleted).ToList())
        {
            _checks.Remove(action);
            // The task has already completed, so this await returns at once and cannot throw.
            ErrorMessage? errorMessage = await check.ConfigureAwait(false);
            // Answering another prompt of one of its groups has removed it already.
            if (!actionCenter.GetPendingConsumerActions().Contains(action))
            {
                continue;
            }

            // The first check of an external prompt only fetches the sign-in link. The prompt is
            // then requested again, and the link goes out. A later submission carries the
            // SamlResponse and is validated as a password. Without a link, the prompt is simply
            // removed.
            if (errorMessage is null && action is EnterPasswordExternalAction { SamlResponse: null, SamlLink: { } link })
            {
                // The prompt waits for the callback's token before the link goes out.
                Log.Info("Sending the external identity provider's sign-in link for the remedy to the UI.");
                await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
                actionCenter.SendSamlLink(link, null);
            }
            else if (errorMessage is null)
            {
                // The answer was accepted, so the prompt is removed.
                await actionCenter.RemoveRequestAsync(action).ConfigureAwait(false);
            }
            else
            {
                // The error is attached and the same prompt is requested again, so that the user
                // can answer once more.
                action.ErrorMessage = errorMessage;
                await actionCenter.RequestNewInputAsync(action).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The check is deferred so that its work runs inside Task.Run. Arm order matters: a renewal
    /// OTP prompt must match before the general OTP arm, and an external prompt with a token must
    /// match before the link fetch. The certificate arms build the signature only when the check
    /// runs. Null means the prompt type has no check.
    /// </summary>
    private Func<Task<ErrorMessage?>>? CreateCheck(Ui.ProviderActions.UserAction action) => action switch
    {
        DisplayMessageAction => () => Task.FromResult<ErrorMessage?>(null),
        ProfileConfigurationUpdateAction update => () => ApplyProfileConfigurationAsync(update),
        ReasonAction reason => () => AddReasonAsync(reason),
        OtpAction otp when _renewalMfas.TryGetValue(otp, out var renewalMfa) => () => CheckRenewalOtpAsync(otp, renewalMfa.Renewal),
        OtpAction otp => () => CheckOtpAsync(otp),
        EnterPasswordCredentialsAction password => () => CheckPasswordAsync(new EnterPasswordInfo { RemedyProperties = password.RemedyProperties, Password = password.Password }),
        EnterPasswordCertificateAction certificate => () => CheckPasswordAsync(new EnterPasswordInfo { RemedyProperties = certificate.RemedyProperties, SignedData = certificate.CreateSignedDataFunction() }),
        EnterPasswordCertificatePinAction certificate => () => CheckPasswordAsync(new EnterPasswordInfo { RemedyProperties = certificate.RemedyProperties, SignedData = certificate.CreateSignedDataFunction(certificate.Pin) }),
        EnterPasswordExternalAction { SamlResponse: { } token } external => () => CheckPasswordAsync(new EnterPasswordInfo { RemedyProperties = external.RemedyProperties, SamlToken = token }),
        EnterPasswordExternalAction external => () => FetchSamlLinkAsync(external),
        _ => null,
    };

    /// <summary>
    /// A CryptographicException shows its own message. Anything else is logged and shown as the
    /// generic internal error.
    /// </summary>
    private static async Task<ErrorMessage?> RunCheckAsync(Func<Task<ErrorMessage?>> check)
    {
        try
        {
            return await check().ConfigureAwait(false);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // A certificate's key that the PIN does not open.
            return new ErrorMessage(e.Message);
        }
        catch (Exception e)
        {
            Log.Error($"Checking the answer failed: {e}");
            return new ErrorMessage(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// An expired first step ends the prompt, and the claims token is updated anew.
    /// </summary>
    private async Task<ErrorMessage?> CheckRenewalOtpAsync(OtpAction action, RenewalMfaConsumable renewal)
    {
        // A FIDO2 refusal is returned before anything is sent.
        if (Answer(action, out string otp) is { } refused)
        {
            return refused;
        }

        try
        {
            // The handler receives a callback for the prompt's Stopped flag, so it reads the
            // current value rather than a copy. A null response still counts as accepted, and the
            // prompt is removed.
            if (await remedyActionHandler.ValidateOnBoardingOtpAsync(identityProvider, action.Seed, otp, () => action.Stopped).ConfigureAwait(false) is { } response)
            {
                await renewal.OnFinished(response).ConfigureAwait(false);
            }

            return null;
        }
        catch (OnBoardingLoginException)
        {
            // An expired first step is reported through OnExpired and returns null, so the prompt
            // is removed as if it had been accepted.
            renewal.OnExpired();
            return null;
        }
        catch (ErrorMessageException e)
        {
            return new ErrorMessage(e.Message);
        }
        catch (RadiusReinitializeException)
        {
            Log.Info("The RADIUS challenge has expired; asking for a new one.");
            // The prompt gets a new onboarding seed. If this call throws, the exception reaches
            // RunCheckAsync and becomes the internal error message.
            action.Seed = remedyActionHandler.InitializeOnBoardingOtpSeed(identityProvider);
            return new ErrorMessage(ControllerOtp.GetOtpErrorMessage(false, false, true));
        }
    }

    private static async Task<ErrorMessage?> ApplyProfileConfigurationAsync(ProfileConfigurationUpdateAction action)
    {
        // Failures of the apply callback reach RunCheckAsync and are shown as errors; success
        // removes the prompt.
        await action.ApplyProfileConfiguration().ConfigureAwait(false);
        return null;
    }

    private Task<ErrorMessage?> AddReasonAsync(ReasonAction action)
    {
        // The reason is stored under the remedy's claim suffix and always accepted.
        remedyActionHandler.AddReason(action.RemedyProperties.ClaimSuffix, action.Reason);
        return Task.FromResult<ErrorMessage?>(null);
    }

    /// <summary>
    /// Without the callback's token, an external provider's answer is its sign-in link, which the
    /// controller gives as at sign-in (303).
    /// </summary>
    private async Task<ErrorMessage?> FetchSamlLinkAsync(EnterPasswordExternalAction action)
    {
        try
        {
            // A successful update leaves SamlLink null, and ProcessAsync then removes the prompt.
            // Other exceptions reach RunCheckAsync.
            await remedyActionHandler.UpdateClaimsTokenAsync(identityProvider).ConfigureAwait(false);
        }
        catch (HttpSeeOtherException e)
        {
            // The Location of the 303 body becomes the link that ProcessAsync sends to the UI.
            action.SamlLink = SeeOtherRestErrorContract.FromBody(e.Body).Location;
        }

        return null;
    }

    /// <summary>
    /// Validation is synchronous. On failure, the handler's out message is returned.
    /// </summary>
    private Task<ErrorMessage?> CheckPasswordAsync(EnterPasswordInfo info) =>
        Task.FromResult(remedyActionHandler.ValidateEnterPassword(info, out ErrorMessage errorMessage) ? null : errorMessage);

    /// <summary>
    /// The one-time password the prompt's answer gives, or the error of a security key's refusal.
    /// </summary>
    private static ErrorMessage? Answer(OtpAction action, out string otp)
    {
        // The default "push" stays for push prompts and for FIDO2 prompts whose seed is not a
        // FIDO2Otp.
        otp = "push";
        switch (action)
        {
            case MfaCodeAction code:
                otp = code.Otp;
                break;
            case MfaFido2Action fido2 when fido2.Seed is FIDO2Otp seed:
                try
                {
                    // The authenticator signs the seed's challenge, as registration or sign-in,
                    // with the PIN the user gave.
                    otp = Fido2Authenticator.Answer(seed.Challenge, seed.IsRegistrationFlow, fido2.Pin);
                }
                catch (Fido2Exception e)
                {
                    Log.Info($"The security key refused: {e.Message}");
                    // The compound OR keeps PinRequired set once a refusal has demanded a PIN, so
                    // later attempts keep asking for it.
                    fido2.PinRequired |= e.PinRequired;
                    return new ErrorMessage(e.PinRequired ? DisplayMessages.Fido2PinRequired : DisplayMessages.Fido2Failed);
                }

                break;
        }

        return null;
    }

    private async Task<ErrorMessage?> CheckOtpAsync(OtpAction action)
    {
        if (Answer(action, out string otp) is { } refused)
        {
            return refused;
        }

        try
        {
            await remedyActionHandler.ValidateOtpAsync(identityProvider, action.CreateRequestInformation(otp), () => action.Stopped).ConfigureAwait(false);
            return null;
        }
        catch (ErrorMessageException e)
        {
            return new ErrorMessage(e.Message);
        }
        catch (RadiusReinitializeException)
        {
            Log.Info("The RADIUS challenge has expired; asking for a new one.");
            // If no new seed can be had, the old one stays. The expired-challenge message is
            // returned either way.
            if (remedyActionHandler.InitializeOtpSeed(identityProvider, action.RemedyProperties.ProviderId, out IOtpSeed seed))
            {
                action.Seed = seed;
            }

            return new ErrorMessage(ControllerOtp.GetOtpErrorMessage(false, false, true));
        }
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool isLogin)
    {
        // Each call replaces the earlier handler, so renewals and results go only to the latest
        // one.
        return _providerHandler = new ProviderHandler(identityProvider, actionCenter);
    }

    /// <summary>
    /// Reports how a token renewal ended; null means it succeeded.
    /// </summary>
    public Task TokenRenewalResultAsync(ErrorMessage? errorMessage)
    {
        // With no handler, the result is dropped and a completed task is returned.
        return _providerHandler?.RenewalResultAsync(errorMessage) ?? Task.CompletedTask;
    }

    /// <summary>
    /// The answers still being checked are dropped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only OTP prompts are stopped. The other running checks are neither stopped nor awaited.
        foreach (var action in _checks.Keys.OfType<OtpAction>())
        {
            await action.StopTaskAsync().ConfigureAwait(false);
        }

        // Clearing means no dropped check's result is ever applied to its prompt.
        _checks.Clear();
    }
}
