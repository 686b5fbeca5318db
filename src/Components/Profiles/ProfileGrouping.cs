namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile's place in its failover group. A weight of 0 marks the fallback profile.
/// </summary>
public class ProfileGrouping
{
    public string Name { get; set; }

    public uint? Weight { get; set; }
}
