/*
 * Holds an optional source IP override and raises OnOverrideSrcUpdated only when an assignment
 * actually changes the value.
 */
namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;

    public event Action? OnOverrideSrcUpdated;

    public string? OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            string? previous = _overrideSrcIp;
            _overrideSrcIp = value;

            // String equality compares by value, so assigning the same address or null twice does
            // not raise the event.
            if (_overrideSrcIp != previous)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
