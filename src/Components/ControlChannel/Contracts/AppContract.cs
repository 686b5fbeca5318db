namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One app of a site. Its fields come with the apps issue.
/// </summary>
public class AppContract
{
}
