using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetMimeUrlContractLogic : ContractLogicBase<UrlContract>
{
    public SetMimeUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    /// <summary>
    /// Adds the profile of the URL and selects it. A URL that is not a profile URL is refused
    /// with ErrorMessageException and changes nothing.
    /// </summary>
    public override async Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        Profile profile = Profile.FromUrl(Contract.Url);
        statusProvider.ShouldAutoLogin = Contract.AutoLogin;
        await statusProvider.SetupLogic.AddProfileAsync(profile);
        return null;
    }
}
