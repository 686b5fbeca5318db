namespace Shared.Base.Types;

/// <summary>
/// A duration in seconds. Numbers convert to it implicitly, so (TimePassed)3d and a bare int both
/// work.
/// </summary>
public readonly struct TimePassed
{
    public TimePassed(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static implicit operator TimePassed(double seconds) => new(seconds);

    public override string ToString() => $"{Seconds}s";
}
