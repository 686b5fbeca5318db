/*
 * Prompt for a certificate password; it carries the remedy properties and a parameterless factory
 * that produces the signed data, and its type tag is enterPasswordCertificate.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificateAction : UserAction
{
    public EnterPasswordCertificateAction(string id, string message, string? groupId, RemedyProperties remedyProperties,
        Func<SignedData> createSignedDataFunction)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    public Func<SignedData> CreateSignedDataFunction { get; }

    public override string Type => "enterPasswordCertificate";
}
