namespace Shared.Client.App;

public class TimeoutSettings
{
    /// <summary>
    /// How long a signed-in session may show Connecting.
    /// </summary>
    public TimeSpan ConnectingStatusTimeout { get; set; }
}
