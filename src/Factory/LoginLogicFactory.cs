using Shared.Client.Logic.Components.Login;

namespace Shared.Client.Logic.Factory;

public class LoginLogicFactory
{
    /// <summary>
    /// shouldAutoLogin is asked again on every use, so later changes reach the login logic.
    /// </summary>
    public LoginLogic Create(LoginData loginData, Func<bool> shouldAutoLogin, bool isSso)
    {
        throw new NotImplementedException();
    }
}
