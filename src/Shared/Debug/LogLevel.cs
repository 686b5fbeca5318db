namespace Shared.Debug;

/// <summary>
/// From the most verbose to the least. The numbers are what the native proxy sends and is given
/// (ProxyVpnDevice casts them); the names are what the driver's "setloglevel" receives.
/// </summary>
public enum LogLevel
{
    Dump = 0,
    Trace = 1,
    Debug = 2,
    Info = 3,
    Warn = 4,
    Error = 5,
    Fatal = 6,
}
