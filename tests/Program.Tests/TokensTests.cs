/*
 * Runs signed-in sessions against a configured controller and checks, through counts of answered
 * requests, how the client keeps claims tokens, entitlement tokens, client certificates and CA
 * certificates current. Most tests shorten lifetimes through a config callback, then poll until
 * the expected counts appear rather than sleeping for fixed times. The second-factor tests share
 * one helper that signs in with a push or TOTP provider and then revokes the user, so the next
 * claims renewal needs the second factor again. The last theory calls TokenProvider.UpdateTokenId
 * directly, without a run.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using OtpNet;
using Program.Tests.TestSupport;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Keeping the tokens and certificates fresh while signed in, against the controller stand-in.
/// </summary>
public class TokensTests
{
    /// <summary>
    /// Written in the same form as the entries of the controller's request list, as method, path,
    /// arrow and status.
    /// </summary>
    private const string Authentication = "POST /authentication/ -> 200";
    private const string Refresh = "GET /authentication/refresh-token -> 200";
    private const string Authorization = "GET /authorization/ -> 200";
    private const string CertificateSigned = "POST /certificate-authority/csr/client/ -> 200";

    /// <summary>
    /// Six-second tokens: Expiring after about five.
    /// </summary>
    private static void ShortLived(JsonObject config)
    {
        config["claimsTokenMinutes"] = 0.1;
        config["entitlementTokenMinutes"] = 0.1;
    }

    [Fact]
    public async Task ClaimsTokenIsRefreshedAndEntitlementTokensRenewedWithoutTheUser()
    {
        await using var run = await SignedInRun.StartAsync(ShortLived);

        // A refresh plus a second authorization shows that the claims token was refreshed and the
        // entitlement tokens were fetched again, with no user input.
        await SignedInRun.UntilAsync(() => run.Answered(Refresh) >= 1 && run.Answered(Authorization) >= 2);

        // A single authentication shows that the refresh did not fall back to a new sign-in.
        Assert.Equal(1, run.Answered(Authentication));
        Assert.DoesNotContain(run.State.PendingActions, action => action.Id == "token-renewal");
    }

    [Fact]
    public async Task ProviderThatNeedsTheUserAsksForThePasswordUntilItRenews()
    {
        // Without rememberMe, renewal prompts for the password. The test answers wrong first,
        // checks the error on the same pending action, then answers correctly.
        await using var run = await SignedInRun.StartAsync(ShortLived, rememberMe: false);

        await run.WaitForAsync(state => state.PendingActions.Any(action => action is { Id: "token-renewal", Type: "renewCredentials" }));
        await run.Ui.InvokeAsync<object>("respondRenewCredentials", "token-renewal", "wrong");
        await run.WaitForAsync(state => state.PendingActions.Any(action => action.Id == "token-renewal" && action.ErrorMessage == DisplayMessages.InvalidPassword));
        await run.Ui.InvokeAsync<object>("respondRenewCredentials", "token-renewal", "pw");
        await run.WaitForAsync(state => state.PendingActions.All(action => action.Id != "token-renewal"));

        // The second authentication is the renewal after the accepted password, and the
        // refresh-token endpoint answered nothing with 200.
        Assert.Equal(2, run.Answered(Authentication));
        Assert.Equal(0, run.Answered(Refresh));
    }

    [Fact]
    public async Task RevokedClaimsTokenIsReplacedByANewAuthentication()
    {
        await using var run = await SignedInRun.StartAsync(ShortLived);

        // Revoking the user makes the next refresh fail with 401, which should lead to a full
        // second authentication.
        run.Controller.Revoke("alice");

        await SignedInRun.UntilAsync(() => run.Answered(Authentication) == 2);
        Assert.Contains("GET /authentication/refresh-token -> 401", run.Controller.Requests);
    }

    /// <summary>
    /// Mia signs in with her second factor (push approved, or the TOTP code of her enrolment),
    /// then the controller revokes her, so that renewing the claims token needs it again.
    /// </summary>
    private static async Task<(SignedInRun Run, string Secret)> RevokedWithSecondFactorAsync(string mfaProvider)
    {
        var run = await SignedInRun.StartAsync(config =>
        {
            ShortLived(config);
            ((JsonArray)config["mfaProviders"]!).Add(new JsonObject { ["id"] = Guid.NewGuid(), ["name"] = "short-push", ["type"] = "Push", ["timeout"] = 2 });
            ((JsonArray)config["users"]!).Add(new JsonObject
            {
                ["username"] = "mia", ["password"] = "pw", ["identityProvider"] = "local", ["policies"] = new JsonArray("staff"), ["mfaProvider"] = mfaProvider,
            });
        }, "mia", untilSiteUp: false);
        // Sign-in stops at a pending action whose type starts with LoginMfa. Its Seed carries a
        // Secret only for the TOTP enrolment, so a null secret selects the push path.
        var login = (await run.WaitForAsync(state => state.PendingActions.Any(action => action.Type.StartsWith("LoginMfa"))))
            .PendingActions.Single(action => action.Type.StartsWith("LoginMfa"));
        string secret = (login.Seed as JsonElement?)?.TryGetProperty("Secret", out var value) == true ? value.GetString() : null;
        // With a secret, a computed code is sent. Without one, push login starts with no arguments
        // and UntilAsync retries ApprovePush until it succeeds.
        await run.Ui.InvokeAsync<object>(secret == null ? "loginMfaPush" : "loginMfaCode", secret == null ? [] : [Code(secret)]);
        if (secret == null)
        {
            await SignedInRun.UntilAsync(() => run.Controller.ApprovePush("mia"));
        }

        // Revoking only after the site is up makes the revocation hit a later claims renewal
        // rather than the sign-in.
        await run.NextStateAsync(state => run.SiteStatus(state) == "up");
        run.Controller.Revoke("mia");
        return (run, secret);
    }

    /// <summary>
    /// Computes the code for the current time step, so it must be called just before the code is
    /// sent.
    /// </summary>
    private static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    [Fact]
    public async Task SecondFactorAskedForDuringRenewalRenewsTheClaimsToken()
    {
        var (run, secret) = await RevokedWithSecondFactorAsync("authenticator");
        await using var _ = run;

        await run.WaitForAsync(state => state.PendingActions.Any(action => action is { Id: "renewal-mfa", Type: "mfaCode" }));
        await run.Ui.InvokeAsync<object>("respondMfaCode", "renewal-mfa", Code(secret));

        await run.WaitForAsync(state => state.PendingActions.All(action => action.Id != "renewal-mfa"));
        // The two OTP posts are the sign-in and the renewal, and a second authorization shows that
        // entitlements were fetched again afterwards.
        await SignedInRun.UntilAsync(() => run.Answered("POST /authentication/on-boarding/otp/ -> 200") == 2 && run.Answered(Authorization) >= 2);
    }

    [Fact]
    public async Task SecondFactorUnansweredDuringRenewalSignsOutWithTheInternalError()
    {
        // The short-push provider times out after two seconds and nothing approves the push, so
        // the renewal's push request goes unanswered.
        var (run, _) = await RevokedWithSecondFactorAsync("short-push");
        await using var _run = run;

        await run.WaitForAsync(state => state.PendingActions.Any(action => action is { Id: "renewal-mfa", Type: "mfaPush" }));

        // After the unanswered push, the client should show the credentials login action carrying
        // the internal error message.
        await run.WaitForAsync(state => state.PendingActions.Any(action => action.Type == "CredentialsLoginAction" && action.ErrorMessage == DisplayMessages.InternalError));
    }

    [Fact]
    public async Task DriverRefusingTheExpiredClientCertificateBringsANewOne()
    {
        // 0.02 minutes is 1.2 seconds, so after the 1200 ms delay the client certificate has
        // expired. Suspend and resume then reconnect, and a second signed CSR shows a new
        // certificate was requested.
        await using var run = await SignedInRun.StartAsync(config => config["vpnCertificateMinutes"] = 0.02);
        await Task.Delay(1200);

        await run.Ui.InvokeAsync<object>("suspend");
        await run.NextStateAsync(state => state.Suspended);
        await run.Ui.InvokeAsync<object>("resume");

        await SignedInRun.UntilAsync(() => run.Answered(CertificateSigned) >= 2);
    }

    [Fact]
    public async Task NextCaIsStoredAndTakenWhenTheControllerSwitches()
    {
        await using var run = await SignedInRun.StartAsync(config =>
        {
            ShortLived(config);
            config["nextCa"] = true;
        });
        // Waits until the next CA has been fetched before the controller switches to it.
        await SignedInRun.UntilAsync(() => run.Answered("GET /certificate-authority/ca/next -> 200") >= 1);

        run.Controller.SwitchToNextCa();

        // The 64 characters after ca= in the profile URL must appear in profiles.json, which shows
        // the stored profile took the next CA.
        string nextFingerprint = run.Controller.ProfileUrl.Split("ca=")[1][..64];
        await SignedInRun.UntilAsync(() => File.ReadAllText(Path.Combine(run.Service.DataFolder, "profiles.json")).Contains(nextFingerprint)
                                           && run.Answered(CertificateSigned) == 2);
    }

    [Theory]
    [InlineData("claims", 0, TokenValidity.Expired, TokenValidity.Valid, 1)]
    [InlineData("claims", 30, TokenValidity.Expiring, TokenValidity.Valid, 0)]
    [InlineData("entitlement", 30, TokenValidity.Valid, TokenValidity.Expiring, 0)]
    [InlineData("unknown", 0, TokenValidity.Valid, TokenValidity.Valid, 0)]
    public void GatewayNoticeEndsTheTokenItNames(string tokenId, int timeLeft, TokenValidity claims, TokenValidity entitlements, int expiredEvents)
    {
        // IssuedAt now and Expires an hour later leave both tokens Valid before the notice.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var tokens = new TokenProvider
        {
            ClaimsToken = new ClaimsToken { Info = new ClaimsTokenInfo { TokenId = "claims", IssuedAt = now, Expires = now + 3600 } },
            AuthorizationData = new AuthorizationData { Tokens = [new EntitlementToken { TokenId = "entitlement", IssuedAt = now, Expires = now + 3600 }] },
        };
        int expired = 0;
        tokens.OnClaimsTokenExpired += () => expired++;

        // Traced cases: claims with 0 expires that token and raises the event once. claims or
        // entitlement with 30 marks only the named one Expiring, without the event. An unknown id
        // changes nothing.
        tokens.UpdateTokenId(tokenId, timeLeft);

        Assert.Equal((claims, entitlements), (tokens.ClaimsTokenValidity, tokens.EntitlementTokensValidity));
        Assert.Equal(expiredEvents, expired);
    }
}
