namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A challenge signed with the user's certificate, for enter-password by certificate.
/// </summary>
public class SignedData
{
}
