using System;

namespace Shared.Base.Types;

/// <summary>
/// A retry timer whose wait doubles on each Normal restart, from minimum up to maximum; Reset
/// brings it back to minimum.
/// </summary>
public class RetryTimerIncreasing : RetryTimer
{
    private readonly TimePassed _minimum;
    private readonly TimePassed _maximum;
    private double _next;

    public RetryTimerIncreasing(TimePassed minimum, TimePassed maximum, Behavior behavior)
        : base(minimum, behavior)
    {
        _minimum = minimum;
        _maximum = maximum;
        _next = minimum.Seconds;
    }

    protected override TimePassed NextPeriod()
    {
        double period = _next;
        _next = Math.Min(_next * 2, _maximum.Seconds);
        return period;
    }

    protected override void ResetPeriod()
    {
        _next = _minimum.Seconds;
    }
}
