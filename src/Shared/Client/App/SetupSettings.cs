namespace Shared.Client.App;

/// <summary>
/// The user's choices kept between sign-ins.
/// </summary>
public class SetupSettings
{
    /// <summary>
    /// Forgets the stored "remember me" choice. The choice is kept only as the remembered
    /// credentials in the secure storage, which the logout removes itself, so nothing is left here.
    /// </summary>
    public void ClearRememberMe()
    {
    }
}
