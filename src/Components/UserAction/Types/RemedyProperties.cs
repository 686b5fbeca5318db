namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy renews, with which identity provider.
/// </summary>
public class RemedyProperties
{
    public RemedyProperties(string claimSuffix, Guid providerId, string name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    /// <summary>
    /// A null or empty provider id gives Guid.Empty.
    /// </summary>
    public RemedyProperties(string claimSuffix, string providerId, string name)
        : this(claimSuffix, string.IsNullOrEmpty(providerId) ? Guid.Empty : new Guid(providerId), name)
    {
    }

    public string ClaimSuffix { get; }

    public Guid ProviderId { get; }

    public string Name { get; }

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
}
