using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Creates the session of a profile, with a controller login API of its own.
/// </summary>
public class SessionLogicFactory
{
    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        throw new NotImplementedException();
    }
}
