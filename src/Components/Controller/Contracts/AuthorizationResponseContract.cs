namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The body of GET /authorization/, read by TokenParser.ParseAuthorizationData.
/// </summary>
public class AuthorizationResponseContract
{
}
