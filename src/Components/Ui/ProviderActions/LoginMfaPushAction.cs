/*
 * A second-factor action with no input of its own; for it, LoginLogic sends the literal push
 * instead of a code.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class LoginMfaPushAction(string otpMessage, IOtpSeed seed) : LoginMfaAction(otpMessage, seed);
