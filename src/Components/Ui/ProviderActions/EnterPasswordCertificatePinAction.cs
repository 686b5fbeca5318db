/*
 * Prompt for a certificate PIN; unlike the password prompt, its signed-data factory takes a
 * nullable string, and Pin holds the value set on the action.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public EnterPasswordCertificatePinAction(string id, string message, string? groupId, RemedyProperties remedyProperties,
        Func<string?, SignedData> createSignedDataFunction)
        : base(id, message, null, groupId, false)
    {
        RemedyProperties = remedyProperties;
        CreateSignedDataFunction = createSignedDataFunction;
    }

    public RemedyProperties RemedyProperties { get; }

    public Func<string?, SignedData> CreateSignedDataFunction { get; }

    /// <summary>
    /// Stays null until set; the factory accepts null as its argument.
    /// </summary>
    public string? Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
