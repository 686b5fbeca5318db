/*
 * An immutable RADIUS challenge seed with a response message, a state string, a timeout and an
 * input type. LoginLogic has no case of its own for it, so it gets the code-entry action.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

public class RadiusChallenge : OtpSeedWithTimeout
{
    public RadiusChallenge(string responseMessage, string state, int timeout, OtpInputType inputType) : base(timeout)
    {
        ResponseMessage = responseMessage;
        State = state;
        InputType = inputType;
    }

    public string ResponseMessage { get; }

    public string State { get; }

    public OtpInputType InputType { get; }
}
