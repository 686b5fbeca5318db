namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// On-boarding needs a one-time password from the user before the login can go on.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public string? OtpMessage { get; init; }

    public string? Username { get; init; }
}
