/*
 * A marker interface with no members; implementing it only tags types.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public interface ILoginAction
{
}
