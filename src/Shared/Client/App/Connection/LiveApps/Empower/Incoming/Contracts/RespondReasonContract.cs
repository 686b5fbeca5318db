/*
 * Respond payload that adds a Reason string to the inherited Id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReasonContract : RespondGenericContract
{
    public string Reason { get; set; }
}
