namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The answer of /identity-providers/{name} and /identity-providers/by-id/{id}.
/// </summary>
public class ProviderNameObject
{
}
