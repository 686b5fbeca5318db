namespace Shared.Client.App;

/// <summary>
/// The user's choices kept between sign-ins.
/// </summary>
public class SetupSettings
{
    /// <summary>
    /// Forgets the stored "remember me" choice. The choice is kept only as the remembered
    /// credentials in the secure storage, which a credential-removing logout removes with the
    /// certificate, so nothing else is left to forget here.
    /// </summary>
    public void ClearRememberMe()
    {
    }
}
