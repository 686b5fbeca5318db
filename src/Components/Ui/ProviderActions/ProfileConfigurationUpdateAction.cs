namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user whether to apply a profile configuration received from the controller.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public override string Type => "profileConfigurationUpdate";
}
