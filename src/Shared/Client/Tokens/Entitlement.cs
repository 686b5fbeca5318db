namespace Shared.Client.Tokens;

public class Entitlement
{
    public List<string> PolicyNames { get; set; } = [];
}
