using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class ActionListExtensions
{
    /// <summary>
    /// The first pending login action, or null when there is none.
    /// </summary>
    public static LoginAction? FindFirstLoginAction(this List<IAction> actions)
    {
        return actions.OfType<LoginAction>().FirstOrDefault();
    }
}
