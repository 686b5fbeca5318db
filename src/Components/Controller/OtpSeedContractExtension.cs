/*
 * Converts the controller's OTP initialization response into a seed object. The variant is chosen
 * by the response's Type string: each of four known values builds its own seed from the matching
 * response fields, and any other value yields a NoSeed that keeps only the input type. Each branch
 * logs what was received.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        /// <summary>
        /// Compute an <see cref="IOtpSeed"/> from an <see cref="OtpInitializationResponseContract"/>.
        /// </summary>
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            // The match is an exact, case-sensitive comparison, so a value such as "secret" falls
            // through to the default branch.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info($"New OTP Secret is received.");
                    return new SecretOtp(
                        otpInitializationResponseContract.Secret,
                        otpInitializationResponseContract.Barcode,
                        otpInitializationResponseContract.OtpAuthUrl,
                        otpInitializationResponseContract.InputType
                    );
                case "RadiusChallenge":
                    // This is the only branch that writes a server-supplied value, the response
                    // message, into the log.
                    Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                    return new RadiusChallenge(
                        otpInitializationResponseContract.ResponseMessage,
                        otpInitializationResponseContract.State,
                        otpInitializationResponseContract.Timeout,
                        otpInitializationResponseContract.InputType
                        );
                case "Push":
                    Log.Info($"Push OTP received.");
                    return new PushOtp(
                        otpInitializationResponseContract.SendPassword,
                        otpInitializationResponseContract.Timeout
                        );
                // Of all the variants, only FIDO2 carries the challenge and the registration-flow
                // flag.
                case "Fido2":
                    Log.Info($"FIDO2 OTP received.");
                    return new FIDO2Otp(
                        otpInitializationResponseContract.Challenge,
                        otpInitializationResponseContract.IsRegistrationFlow
                        );
                // Also reached when Type is null, because a string switch sends null to default
                // when there is no null case.
                default:
                    Log.Info($"OTP seed is already initialized for this user.");
                    return new NoSeed(
                        otpInitializationResponseContract.InputType);
            }
        }
    }
}
