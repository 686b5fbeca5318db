namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Identifies the collective that sent a profile configuration: its CA and its controller host.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaSha256ThumbprintLower, string ControllerHost);
