using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The sign-in flow of one session.
/// </summary>
public class LoginLogic : IAsyncDisposable
{
    /// <summary>
    /// Returns true once signed in.
    /// </summary>
    public Task<bool> ProcessAsync(ErrorMessage logoutError, bool removeCredentials, Time currentTime)
    {
        throw new NotImplementedException();
    }

    public ValueTask DisposeAsync()
    {
        throw new NotImplementedException();
    }
}
