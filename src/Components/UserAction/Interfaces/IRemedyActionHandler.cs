using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Checks the user's answers to remedies, and to the second factor of a claims token's renewal,
/// with the controller.
/// </summary>
public interface IRemedyActionHandler
{
    bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

    /// <summary>
    /// A certificate provider's description carries a fresh challenge to sign.
    /// </summary>
    ProviderNameObject FetchIdentityProviderByName(string name);

    /// <summary>
    /// An external provider without its token is answered with its sign-in link (HttpSeeOtherException).
    /// </summary>
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);

    /// <summary>
    /// The untrusted claims of the next authorizations carry the reason.
    /// </summary>
    void AddReason(string claimSuffix, string reason);

    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);

    /// <summary>
    /// Null when the answer came after isCanceled.
    /// </summary>
    Task<PostAuthenticationResponse> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
}
