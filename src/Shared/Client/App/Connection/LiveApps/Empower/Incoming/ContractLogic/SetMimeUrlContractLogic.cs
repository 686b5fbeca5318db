using System.Threading.Tasks;
using System.Web;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic : ContractLogicBase<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// An external sign-in's callback URL (with a samlResponse) submits its token on the pending
    /// external login action, or else on the gateway's password prompt whose sign-in link was sent,
    /// or else on the pending external token renewal. Any other URL adds the
    /// profile of the URL and selects it. A URL that is not a profile URL is refused with
    /// ErrorMessageException and changes nothing.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        if (Uri.TryCreate(Contract.Url, UriKind.Absolute, out Uri uri) && HttpUtility.ParseQueryString(uri.Query)["samlResponse"] is { } samlResponse)
        {
            if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is ExternalLoginAction action)
            {
                action.SamlResponse = samlResponse;
                await action.SubmitWithLinksAsync().ConfigureAwait(false);
                return null;
            }

            if (statusProvider.GetPendingConsumerActions().OfType<EnterPasswordExternalAction>().FirstOrDefault(remedy => remedy.SamlLink != null) is { } remedy)
            {
                remedy.SamlResponse = samlResponse;
                await remedy.SubmitAsync().ConfigureAwait(false);
                return null;
            }

            if (statusProvider.GetUserActionFromId("token-renewal") is not TokenRenewalAction { Type: "renewExternal" } renewal)
            {
                throw new ErrorMessageException(DisplayMessages.SamlFailed);
            }

            renewal.SamlResponse = samlResponse;
            await renewal.SubmitAsync().ConfigureAwait(false);
            return null;
        }

        Profile profile = Profile.FromUrl(Contract.Url);
        statusProvider.ShouldAutoLogin = Contract.AutoLogin;
        await statusProvider.SetupLogic.AddProfileAsync(profile);
        return null;
    }
}
