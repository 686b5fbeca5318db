using System;
using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// A point in time as seconds on a monotonic clock that starts with the process. A class, not a
/// struct: callers pass it as Time? and use the null-forgiving operator.
/// </summary>
public class Time
{
    private static readonly Stopwatch _sinceStart = Stopwatch.StartNew();
    private static readonly DateTimeOffset _start = DateTimeOffset.Now;

    public Time(double seconds)
    {
        Seconds = seconds;
    }

    public double Seconds { get; }

    public static Time GetTimeInSecondsSinceStart() => new(_sinceStart.Elapsed.TotalSeconds);

    public DateTimeOffset ToDateTimeOffset() => _start.AddSeconds(Seconds);

    public override string ToString() => $"{Seconds:0.###}s";
}
