namespace Shared.Base.Types;

/// <summary>
/// Tells when something is due. Inactive means due now. Normal means due one period after the
/// last restart (or after the first check, when it was built Normal and never restarted).
/// A timeout buffer delays the next timeout by its length, counted from the next check.
/// </summary>
public class RetryTimer
{
    public enum Behavior
    {
        Inactive,
        Normal,
    }

    private readonly object _lock = new();
    private readonly TimePassed _period;
    private Behavior _behavior;
    /// <summary>When it times out; null while due now.</summary>
    private double? _timeoutAt;
    /// <summary>A wait that starts at the next check, in seconds.</summary>
    private double _pendingWait;

    public RetryTimer(TimePassed period, Behavior behavior)
    {
        _period = period;
        _behavior = behavior;
        if (behavior == Behavior.Normal)
        {
            _pendingWait = period.Seconds;
        }
    }

    /// <summary>
    /// Setting Inactive makes the timer due now; setting Normal keeps the current timeout.
    /// </summary>
    public Behavior TimeoutBehavior
    {
        get
        {
            lock (_lock)
            {
                return _behavior;
            }
        }
        set
        {
            lock (_lock)
            {
                _behavior = value;
                if (value == Behavior.Inactive)
                {
                    _timeoutAt = null;
                    _pendingWait = 0;
                }
            }
        }
    }

    public bool HasTimedOut(Time currentTime)
    {
        lock (_lock)
        {
            if (_pendingWait > 0)
            {
                double from = _timeoutAt is { } timeoutAt && timeoutAt > currentTime.Seconds ? timeoutAt : currentTime.Seconds;
                _timeoutAt = from + _pendingWait;
                _pendingWait = 0;
            }
            return _timeoutAt is not { } at || currentTime.Seconds >= at;
        }
    }

    /// <summary>
    /// Normal waits the next period from currentTime; Inactive makes the timer due now.
    /// </summary>
    public void RestartTimer(Time currentTime, Behavior behavior)
    {
        lock (_lock)
        {
            _behavior = behavior;
            _pendingWait = 0;
            _timeoutAt = behavior == Behavior.Normal ? currentTime.Seconds + NextPeriod().Seconds : null;
        }
    }

    /// <summary>
    /// Back to due now, with the period back at its start.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _behavior = Behavior.Inactive;
            _timeoutAt = null;
            _pendingWait = 0;
            ResetPeriod();
        }
    }

    public void AddTimeoutBuffer(TimePassed buffer)
    {
        lock (_lock)
        {
            _pendingWait += buffer.Seconds;
        }
    }

    /// <summary>
    /// The wait for this restart. Called under the lock.
    /// </summary>
    protected virtual TimePassed NextPeriod() => _period;

    /// <summary>
    /// Called under the lock by Reset.
    /// </summary>
    protected virtual void ResetPeriod()
    {
    }
}
