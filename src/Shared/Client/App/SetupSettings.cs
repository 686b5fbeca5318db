namespace Shared.Client.App;

/// <summary>
/// The user's choices kept between sign-ins.
/// </summary>
public class SetupSettings
{
    /// <summary>
    /// Forgets the stored "remember me" choice.
    /// </summary>
    public void ClearRememberMe()
    {
        throw new NotImplementedException();
    }
}
