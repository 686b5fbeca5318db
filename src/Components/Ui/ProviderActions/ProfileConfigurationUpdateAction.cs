using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Asks the user whether to apply a profile configuration received from the controller. Being
/// grouped, a second one while the first is pending is not added.
/// </summary>
public class ProfileConfigurationUpdateAction : UserAction
{
    public ProfileConfigurationUpdateAction(Func<Task> applyProfileConfiguration)
        : base("profile-configuration-update", DisplayMessages.ProfileConfigurationUpdate, null, "profile-configuration", true)
    {
        ApplyProfileConfiguration = applyProfileConfiguration;
    }

    public Func<Task> ApplyProfileConfiguration { get; }

    public override string Type => "profileConfigurationUpdate";
}
