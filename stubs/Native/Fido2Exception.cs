namespace Shared.Fido2;

/// <summary>
/// The security key refused: it needs its PIN, or the PIN was wrong.
/// </summary>
public class Fido2Exception(string message, bool pinRequired) : Exception(message)
{
    public bool PinRequired { get; } = pinRequired;
}
