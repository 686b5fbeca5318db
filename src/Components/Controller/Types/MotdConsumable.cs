/*
 * Carries a controller host's message of the day and whether it is shown full screen. The
 * constructor is private, so instances come only from GetFullScreen, which always sets FullScreen
 * to true.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The controller's message of the day.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string controllerHost, string messageOfTheDay, bool fullScreen)
    {
        ControllerHost = controllerHost;
        MessageOfTheDay = messageOfTheDay;
        FullScreen = fullScreen;
    }

    public string ControllerHost { get; }
    public string MessageOfTheDay { get; }
    public bool FullScreen { get; }

    public static MotdConsumable GetFullScreen(string controllerHost, string messageOfTheDay) =>
        new(controllerHost, messageOfTheDay, true);
}
