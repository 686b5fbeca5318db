/*
 * Checks whether a URL can be turned into a profile. The task's result is true when
 * Profile.FromUrl succeeds, and false when it throws ErrorMessageException, whose message is
 * logged at info level.
 */
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ValidateUrlContractLogic : ContractLogicBase<UrlContract>
{
    public ValidateUrlContractLogic(UrlContract contract) : base(contract)
    {
    }

    public override Task<object> ExecuteAsync(StatusProvider statusProvider)
    {
        try
        {
            // The profile built here is discarded; only whether FromUrl throws matters, and any
            // other exception type escapes instead of giving false.
            Profile.FromUrl(Contract.Url);
            return Task.FromResult<object>(true);
        }
        catch (ErrorMessageException e)
        {
            Log.Info(e.Message);
            return Task.FromResult<object>(false);
        }
    }
}
