/*
 * Respond payload that adds a Pin string to the inherited Id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCertificatePinContract : RespondGenericContract
{
    public string Pin { get; set; }
}
