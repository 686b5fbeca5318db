namespace Shared.Client.App;

/// <summary>
/// The user's choices kept between sign-ins.
/// </summary>
public class SetupSettings
{
    /// <summary>
    /// Forgets the stored "remember me" choice. The choice is kept only as the stored credentials,
    /// which the sign-out removes itself, so there is nothing more to forget.
    /// </summary>
    public void ClearRememberMe()
    {
    }
}
