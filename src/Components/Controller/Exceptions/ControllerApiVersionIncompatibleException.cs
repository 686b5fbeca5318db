using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// A 406 from the controller; Contract is the parsed answer body.
/// </summary>
public class ControllerApiVersionIncompatibleException(string message, Exception inner, NotAcceptableRestErrorContract contract)
    : ApiVersionIncompatibleException(message, inner)
{
    public NotAcceptableRestErrorContract Contract { get; } = contract;
}
