namespace Shared.Client.Tokens;

/// <summary>
/// A ring-fence rule from the controller; only counted in the log so far.
/// </summary>
public class RingfenceRule
{
}
