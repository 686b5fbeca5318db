/*
 * Respond payload that adds a Password string to the inherited Id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCredentialsContract : RespondGenericContract
{
    public string Password { get; set; }
}
