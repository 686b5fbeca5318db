using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The body of a 406 answer: the controller does not speak this client's API version.
/// </summary>
public class NotAcceptableRestErrorContract : RestErrorContract
{
    public static NotAcceptableRestErrorContract FromBody(string body) => body.ToObject<NotAcceptableRestErrorContract>();
}
