/*
 * A base class for seeds that carry an integer timeout, which subclasses set once.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public abstract class OtpSeedWithTimeout : IOtpSeed
{
    protected OtpSeedWithTimeout(int timeout)
    {
        Timeout = timeout;
    }

    public int Timeout { get; }
}
