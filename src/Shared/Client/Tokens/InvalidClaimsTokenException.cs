namespace Shared.Client.Tokens;

/// <summary>
/// A claims token that cannot be read. Not an IOException, HttpException or FormatException:
/// callers catch those first.
/// </summary>
public class InvalidClaimsTokenException(string message) : Exception(message);
