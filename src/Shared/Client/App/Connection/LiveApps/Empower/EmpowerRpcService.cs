/*
 * Receives requests from the user interface over StreamJsonRpc and passes each one on. Most
 * methods log the call, put their arguments into a small contract object, wrap it in a matching
 * contract-logic object and await EmpowerIncomingContractLogic.ContractResponseAsync. Whatever
 * that returns goes back to the caller as a plain object. Logout, suspend, resume and quit call
 * lifecycle methods on that same incoming contract logic instead, and a few calls (ready,
 * saveLogs, banner, intro message, profile reload) go to the StatusProvider inherited from the
 * handshake base class. The isWeb flag from construction gates desktop-only methods through
 * NotAllowedOnWeb, and liveAppInstance is stamped onto SAML login contracts.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;
using System;
using System.Threading.Tasks;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    /// <summary>
    /// Public methods share one shape: a debug log of the non-secret arguments, an optional web
    /// guard, then a dispatch. Methods with a string unused = null parameter ignore its value, and
    /// the default lets a caller send either no argument or one.
    /// </summary>
    public class EmpowerRpcService : EmpowerRpcServiceHandshake
    {
        /// <summary>
        /// Receives every contract-based request and the logout, suspend, resume and quit calls. It
        /// is only assigned in the constructor.
        /// </summary>
        private EmpowerIncomingContractLogic incomingContractLogic;
        /// <summary>
        /// When true, NotAllowedOnWeb rejects the desktop-only methods. readyAsync decides its web
        /// branch from StatusProvider.AppSettings.ClientType instead of this field, so the two are
        /// read independently.
        /// </summary>
        private bool isWeb;
        /// <summary>
        /// Copied into both LoginSamlContract instances built below, so SAML logins and external
        /// user switches carry the instance this service was created with.
        /// </summary>
        private Guid liveAppInstance;

        /// <summary>
        /// The statusProvider goes to the base class, and every this.StatusProvider call below
        /// relies on that. No argument is checked here, so a null incomingContractLogic only shows
        /// up as a NullReferenceException on the first call that uses it.
        /// </summary>
        public EmpowerRpcService(StatusProvider statusProvider,
                                 EmpowerIncomingContractLogic incomingContractLogic,
                                 bool isWeb,
                                 Guid liveAppInstance) : base(statusProvider)
        {
            this.incomingContractLogic = incomingContractLogic;
            this.isWeb = isWeb;
            this.liveAppInstance = liveAppInstance;
        }

        /// <summary>
        /// Returns no value. autoLogin defaults to true and storedSettingsBlob to null, so a caller
        /// sending no arguments asks for auto-login with no stored settings.
        /// </summary>
        public async Task readyAsync(bool autoLogin = true, string storedSettingsBlob = null)
        {
            // Ready runs before the web branch below. The login-error removal is therefore
            // dispatched only after the start-up parameters have reached the status provider.
            this.StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

            // Desktop clients skip this block and return right after Ready. On web the removal's
            // response is awaited but discarded.
            if (this.StatusProvider.AppSettings.ClientType == Client.DeviceClaims.ClientType.Web)
            {
                // Remove login error when browser is refreshed. If this is not a refresh
                // and we should remove a login error it will be handled by prompt_login_hints
                await this
                    .incomingContractLogic
                    .ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The result from ContractResponseAsync is returned unchanged. This method has no web
        /// guard, unlike removeProfileAsync.
        /// </summary>
        public async Task<object> setProfileAsync(string profile)
        {
            Log.Debug($"setProfile to '{profile}'");
            // ConfigureAwait(false) lets the continuation run without the captured context. Every
            // awaited call in this class uses the same pattern.
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetProfileContract>(new SetProfileContractLogic(new SetProfileContract { Profile = profile }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Reuses SetProfileContract as the payload. RemoveProfileContractLogic, not the contract
        /// type, is what makes this a removal.
        /// </summary>
        public async Task<object> removeProfileAsync(string profile)
        {
            Log.Debug($"removeProfile '{profile}'");
            // The guard runs after the debug log. A rejected web call therefore still leaves that
            // log line, followed by the warning from NotAllowedOnWeb, and nothing is dispatched.
            this.NotAllowedOnWeb();
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetProfileContract>(new RemoveProfileContractLogic(new SetProfileContract { Profile = profile }))
                .ConfigureAwait(false);
        }

        public async Task<object> setAutoStartAsync(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            this.NotAllowedOnWeb();
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// No web guard here, so web clients may change this flag. Auto-start and PIN caching, by
        /// contrast, are desktop-only.
        /// </summary>
        public async Task<object> setAutoSamlAsync(bool autoSaml)
        {
            Log.Debug($"SetAutoSaml to '{autoSaml}'");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetAutoSamlContract>(new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml }))
                .ConfigureAwait(false);
        }

        public async Task<object> setPinCachingAsync(bool pinCaching)
        {
            Log.Debug($"SetPinCaching to '{pinCaching}'");
            this.NotAllowedOnWeb();
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetPinCachingContract>(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The argument is ignored and the contract is sent with no fields set.
        /// </summary>
        public async Task<object> verifyUserApprovalAsync(string unused = null)
        {
            Log.Debug($"VerifyUserApproval");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same SetMimeUrlContractLogic as setMimeUrlAsync but leaves
        /// UrlContract.AutoLogin at its default. setMimeUrlAsync is the variant that fills it from
        /// its second argument.
        /// </summary>
        public async Task<object> setProvidedUrlAsync(string url)
        {
            Log.Debug($"SetProvidedUrl with '{url}'");
            this.NotAllowedOnWeb();
            return await this
                .incomingContractLogic
                .ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Same UrlContract payload as the two set methods. Only ValidateUrlContractLogic differs,
        /// and its result is returned as is.
        /// </summary>
        public async Task<object> validateUrlAsync(string url)
        {
            Log.Debug($"ValidateUrl with '{url}'");
            this.NotAllowedOnWeb();
            return await this
                .incomingContractLogic
                .ContractResponseAsync<UrlContract>(new ValidateUrlContractLogic(new UrlContract { Url = url }))
                .ConfigureAwait(false);
        }

        public async Task<object> setMimeUrlAsync(string url, bool autoLogin)
        {
            Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
            this.NotAllowedOnWeb();
            return await this
                .incomingContractLogic
                .ContractResponseAsync<UrlContract>(new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin }))
                .ConfigureAwait(false);
        }

        public async Task<object> setLocaleAsync(string locale)
        {
            Log.Debug($"setLocale to '{locale}'");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract { Locale = locale }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Only the username is logged. The password travels inside the contract. The CryptoKey
        /// from StatusProvider.AppSettings goes to LoginCredentialsContractLogic as a separate
        /// constructor argument, not as a contract field. rememberMe and useStoredCredentials both
        /// default to false, so a caller sending only username and password gets both flags false.
        /// </summary>
        public async Task<object> loginCredentialsAsync(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
        {
            Log.Debug($"LoginCredentials with username '{username}'");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginCredentialsContract>(
                    new LoginCredentialsContractLogic(
                        new LoginCredentialsContract
                        {
                            Username = username,
                            Password = password,
                            RememberMe = rememberMe,
                            UseStoredCredentials = useStoredCredentials
                        },
                        this.StatusProvider.AppSettings.CryptoKey)
                    )
                .ConfigureAwait(false);
        }

        /// <summary>
        /// SwitchUser is left at its default, and LiveAppInstance comes from the constructor.
        /// </summary>
        public async Task<object> loginSamlAsync(string unused = null)
        {
            Log.Debug($"LoginSaml");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { LiveAppInstance = this.liveAppInstance }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Same logic class and contract type as loginSamlAsync. Only SwitchUser = true tells the
        /// two requests apart.
        /// </summary>
        public async Task<object> switchUserExternalAsync(string unused = null)
        {
            Log.Debug($"SwitchUserExternal");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true, LiveAppInstance = this.liveAppInstance }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The thumbprint is not logged, and it is the only field set on the contract.
        /// </summary>
        public async Task<object> loginCertificateAsync(string thumbprint)
        {
            Log.Debug($"LoginCertificate");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginCertificateContract>(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// PIN entry and its cancellation share LoginCertificatePinContractLogic and
        /// LoginCertificateContract. Here Pin is set and CancelPin stays at its default. The PIN
        /// itself is not logged.
        /// </summary>
        public async Task<object> loginCertificatePinAsync(string pin)
        {
            Log.Debug($"LoginCertificatePin");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Sends CancelPin = true with no Pin, which is how the shared PIN logic receives the
        /// cancel case.
        /// </summary>
        public async Task<object> loginCertificatePinCancelAsync(string unused = null)
        {
            Log.Debug($"LoginCertificatePinCancel");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginCertificateContract>(new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Has its own LoginCertificateRefreshLogic with Refresh = true. No thumbprint or PIN is
        /// sent.
        /// </summary>
        public async Task<object> loginCertificateRefreshAsync(string unused = null)
        {
            Log.Debug($"loginCertificateRefresh");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginCertificateContract>(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The code arrives in a parameter named pin and is placed in LoginMfaCodeContract.Pin
        /// without being logged.
        /// </summary>
        public async Task<object> loginMfaCodeAsync(string pin)
        {
            Log.Debug($"LoginMfaCode");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Carries no data: an empty contract paired with LoginMfaFido2ContractLogic.
        /// </summary>
        public async Task<object> loginMfaFido2Async(string unused = null)
        {
            Log.Debug($"LoginMfaFido2");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Reuses LoginMfaCodeContract for the FIDO2 PIN. The logic class, not the contract,
        /// separates this from loginMfaCodeAsync.
        /// </summary>
        public async Task<object> loginMfaFido2PinAsync(string pin)
        {
            Log.Debug($"LoginMFaFido2Pin");

            return await this
                .incomingContractLogic
                .ContractResponseAsync<LoginMfaCodeContract>(new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin }))
                .ConfigureAwait(false);
        }

        public async Task<object> loginMfaPushAsync(string unused = null)
        {
            Log.Debug("LoginMfaPush");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The same dispatch readyAsync performs for web clients, but here any client may call it
        /// and the result is returned.
        /// </summary>
        public async Task<object> removeLoginErrorAsync(string unused = null)
        {
            Log.Debug("removeLoginError");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RemoveLoginErrorContractLogic(new RespondGenericContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// This method, cancelAutoLoginAsync and cancelLoginAsync each ignore their argument and
        /// send an empty contract. Only the logic class differs.
        /// </summary>
        public async Task<object> abortProfileSelectionAsync(string unused = null)
        {
            Log.Debug($"AbortProfileSelection");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new AbortProfileSelectionContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        public async Task<object> cancelAutoLoginAsync(string unused = null)
        {
            Log.Debug($"CancelAutoLogin");

            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new CancelAutoLoginContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        public async Task<object> cancelLoginAsync(string unused = null)
        {
            Log.Debug($"CancelLogin");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Synchronous, with no result for the caller, unlike the contract-based methods.
        /// </summary>
        public void logout(string unused = null)
        {
            Log.Debug($"Logout");
            this.incomingContractLogic.Logout();
        }

        /// <summary>
        /// Desktop-only. It is the only lifecycle call here that is awaited. Logout, resume and
        /// quit return as soon as their call returns.
        /// </summary>
        public async Task suspendAsync(string unused = null)
        {
            Log.Debug($"Suspend");
            this.NotAllowedOnWeb();
            await this.incomingContractLogic.SuspendAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Desktop-only counterpart to suspendAsync. A web call throws before Resume is reached.
        /// </summary>
        public void resume(string unused = null)
        {
            Log.Debug($"Resume");
            this.NotAllowedOnWeb();
            this.incomingContractLogic.Resume();
        }

        /// <summary>
        /// Logged at Info rather than Debug, unlike the other requests here. The guard runs before
        /// Shutdown, so a web client cannot stop the application this way.
        /// </summary>
        public void quit(string unused = null)
        {
            Log.Info("Quit request received from UI.");

            this.NotAllowedOnWeb();
            this.incomingContractLogic.Shutdown();
        }

        /// <summary>
        /// From here most respond methods copy the id argument unchanged into the contract's Id and
        /// differ only in their logic class. No id is checked here, so a null or empty id goes
        /// straight to the logic.
        /// </summary>
        public async Task<object> respondMotdAsync(string id)
        {
            Log.Debug($"respondMotd with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<MessageOfTheDayContract>(new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondUnsupportedShortcutAsync(string id)
        {
            Log.Debug($"respondUnsupportedShortcut with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Activate and deactivate share UserActionContract. Only the logic class differs.
        /// </summary>
        public async Task<object> activateUserActionAsync(string id)
        {
            Log.Debug($"activateUserAction with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<UserActionContract>(new ActivateActionContractLogic(new UserActionContract { Id = id }))
                .ConfigureAwait(false);
        }

        public async Task<object> deactivateUserActionAsync(string id)
        {
            Log.Debug($"deactivateUserAction with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract { Id = id }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondMessageAsync(string id)
        {
            Log.Debug($"RespondMessage with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Both the id and the reason text are logged.
        /// </summary>
        public async Task<object> respondReasonAsync(string id, string reason)
        {
            Log.Debug($"RespondReason with id:{id} and reason: {reason}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondReasonContract>(new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Only the id is logged. The password goes into RespondCredentialsContract.
        /// </summary>
        public async Task<object> respondRenewCredentialsAsync(string id, string password)
        {
            Log.Debug($"RespondRenewCredentials with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondRenewCertificateAsync(string id)
        {
            Log.Debug($"RespondRenewCertificate with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The PIN is not logged.
        /// </summary>
        public async Task<object> respondRenewCertificatePinAsync(string id, string pin)
        {
            Log.Debug($"RespondRenewCertificatePin with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondRenewExternalAsync(string id)
        {
            Log.Debug($"RespondRenewExternal with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// RespondMfaContract carries the id and the code. respondMfaFido2PinAsync uses the same
        /// contract type with RespondMfaFido2PinContractLogic.
        /// </summary>
        public async Task<object> respondMfaCodeAsync(string id, string pin)
        {
            Log.Debug($"RespondMfaCode with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondMfaFido2Async(string id)
        {
            Log.Debug($"RespondMfaFido2 with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondMfaFido2PinAsync(string id, string pin)
        {
            Log.Debug($"RespondMfaFido2Pin with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondMfaContract>(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The push response uses UserActionContract, the same payload type as activate and
        /// deactivate user action.
        /// </summary>
        public async Task<object> respondMfaPushAsync(string id)
        {
            Log.Debug($"RespondMfaPush with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Shares RespondCredentialsContract with respondRenewCredentialsAsync. Only the id is
        /// logged.
        /// </summary>
        public async Task<object> respondEnterPasswordAsync(string id, string password)
        {
            Log.Debug($"respondEnterPassword with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondCredentialsContract>(new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// One-argument overload. It sends RespondGenericContract through
        /// RespondEnterPasswordCertificateContractLogic.
        /// </summary>
        public async Task<object> respondEnterPasswordCertificateAsync(string id)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Two-argument overload. The added pin selects RespondCertificatePinContract and a
        /// separate PIN logic class. Its log text matches the one-argument overload, so the log
        /// does not show which one ran.
        /// </summary>
        public async Task<object> respondEnterPasswordCertificateAsync(string id, string pin)
        {
            Log.Debug($"respondEnterPasswordCertificate with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondCertificatePinContract>(new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondEnterPasswordExternalAsync(string id)
        {
            Log.Debug($"respondEnterPasswordExternal with id:{id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Accepting and cancelling the reconnect fallback profile send the same
        /// RespondGenericContract. Only the logic classes differ.
        /// </summary>
        public async Task<object> respondReconnectFallbackProfileAsync(string id)
        {
            Log.Debug($"respondReconnectFallbackProfile with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        public async Task<object> respondCancelReconnectFallbackProfileAsync(string id)
        {
            Log.Debug($"respondCancelReconnectFallbackProfile with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Ignores its argument and sends an empty contract.
        /// </summary>
        public async Task<object> respondClientUpdateAsync(string unused = null)
        {
            Log.Debug($"respondClientUpdate");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new RespondClientUpdateContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The log line omits the id, unlike most respond methods.
        /// </summary>
        public async Task<object> respondProfileConfigurationUpdateAsync(string id)
        {
            Log.Debug($"respondProfileConfigurationUpdate");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Logs as respondUserActionBack, so that text, not the method name, is what appears in the
        /// log.
        /// </summary>
        public async Task<object> triggerUserActionBackAsync(string id)
        {
            Log.Debug($"respondUserActionBack");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<RespondGenericContract>(new RespondUserActionBackLogic(new RespondGenericContract { Id = id }))
                .ConfigureAwait(false);
        }

        public async Task<object> appTriggeredAsync(string id)
        {
            Log.Debug($"appTriggered with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// id defaults to null, so a call with no arguments dispatches an AppCancelledContract
        /// whose Id is null.
        /// </summary>
        public async Task<object> appCancelledAsync(string id = null)
        {
            Log.Debug($"respondAppCancelled with id: {id}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<AppCancelledContract>(new AppCancelledContractLogic(new AppCancelledContract { Id = id }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Bypasses the contract logic. The string from StatusProvider.SaveLogsAsync is passed
        /// straight back, and the argument is ignored.
        /// </summary>
        public async Task<string> saveLogs(string unused = null)
        {
            Log.Debug($"saveLogs");
            return await this.StatusProvider.SaveLogsAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Sends an empty contract, and the object produced by GetEntitlementsContractLogic is
        /// returned.
        /// </summary>
        public async Task<object> getEntitlementsAsync(string unused = null)
        {
            Log.Debug($"getEntitlements");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<EmptyContract>(new GetEntitlementsContractLogic(new EmptyContract()))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Only locale, os and deviceId are logged. browser and host go into the contract without
        /// being logged. No web guard applies.
        /// </summary>
        public async Task<object> systemInformationAsync(string locale, string os, string deviceId, BrowserInformation browser, string host)
        {
            Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
            return await this
                .incomingContractLogic
                .ContractResponseAsync<SetSystemInformationContract>(new SetSystemInformationContractLogic(new SetSystemInformationContract
                {
                    Locale = locale,
                    Os = os,
                    DeviceId = deviceId,
                    Browser = browser,
                    Host = host
                }))
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Goes only to StatusProvider and returns nothing. No contract is built.
        /// </summary>
        public void portalBannerShown()
        {
            Log.Debug("Portal introduction banner has been shown");
            this.StatusProvider.PortalIntroductionShown();
        }

        /// <summary>
        /// Passes true on every call. Through this method the caller can set the flag but never
        /// clear it.
        /// </summary>
        public void setNoIntroMessage()
        {
            Log.Debug("setNoIntroMessage received");
            this.StatusProvider.SetNoIntroMessage(true);
        }

        /// <summary>
        /// Warns on every call before reloading. It has no web guard, so it runs for web and
        /// desktop clients alike.
        /// </summary>
        public void reloadWebProfiles()
        {
            Log.Warn($"{nameof(this.reloadWebProfiles)}: Should only be used for debug. If you're seeing this, something is wrong.");
            this.StatusProvider.ReloadWebProfiles();
        }

        /// <summary>
        /// Returns at once when isWeb is false. Every guarded method calls this before its
        /// dispatch, so on web the throw ends that method before any contract or lifecycle call.
        /// </summary>
        private void NotAllowedOnWeb()
        {
            if (!this.isWeb)
            {
                return;
            }

            Log.Warn("Web Client attempted an API that is not allowed.");
            // LocalRpcException is the StreamJsonRpc type for errors reported back to the remote
            // caller. That caller receives the message "Not allowed" with error code -10.
            throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
        }
    }
}
