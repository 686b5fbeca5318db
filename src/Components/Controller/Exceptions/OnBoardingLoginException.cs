namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The first on-boarding step has expired, so on-boarding must start again.
/// </summary>
public class OnBoardingLoginException : Exception;
