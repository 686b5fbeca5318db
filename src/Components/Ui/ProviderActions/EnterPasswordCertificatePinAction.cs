using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordCertificatePinAction : UserAction
{
    public RemedyProperties RemedyProperties { get; }

    /// <summary>
    /// Takes an optional pin string. Pin holds the value the interface fills in.
    /// </summary>
    public Func<string?, SignedData> CreateSignedDataFunction { get; }

    public string? Pin { get; set; }

    public override string Type => "enterPasswordCertificatePin";
}
