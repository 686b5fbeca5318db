using System.Text.Json.Nodes;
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

        await SignedInRun.UntilAsync(() => run.Answered(Refresh) >= 1 && run.Answered(Authorization) >= 2);

        Assert.Equal(1, run.Answered(Authentication));
        Assert.DoesNotContain(run.State.PendingActions, action => action.Id == "token-renewal");
    }

    [Fact]
    public async Task ProviderThatNeedsTheUserAsksForThePasswordUntilItRenews()
    {
        await using var run = await SignedInRun.StartAsync(ShortLived, rememberMe: false);

        await run.WaitForAsync(state => state.PendingActions.Any(action => action is { Id: "token-renewal", Type: "renewCredentials" }));
        await run.Ui.InvokeAsync<object>("respondRenewCredentials", "token-renewal", "wrong");
        await run.WaitForAsync(state => state.PendingActions.Any(action => action.Id == "token-renewal" && action.ErrorMessage == DisplayMessages.InvalidPassword));
        await run.Ui.InvokeAsync<object>("respondRenewCredentials", "token-renewal", "pw");
        await run.WaitForAsync(state => state.PendingActions.All(action => action.Id != "token-renewal"));

        Assert.Equal(2, run.Answered(Authentication));
        Assert.Equal(0, run.Answered(Refresh));
    }

    [Fact]
    public async Task RevokedClaimsTokenIsReplacedByANewAuthentication()
    {
        await using var run = await SignedInRun.StartAsync(ShortLived);

        run.Controller.Revoke("alice");

        await SignedInRun.UntilAsync(() => run.Answered(Authentication) == 2);
        Assert.Contains("GET /authentication/refresh-token -> 401", run.Controller.Requests);
    }

    [Fact]
    public async Task DriverRefusingTheExpiredClientCertificateBringsANewOne()
    {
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
        await SignedInRun.UntilAsync(() => run.Answered("GET /certificate-authority/ca/next -> 200") >= 1);

        run.Controller.SwitchToNextCa();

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
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var tokens = new TokenProvider
        {
            ClaimsToken = new ClaimsToken { Info = new ClaimsTokenInfo { TokenId = "claims", IssuedAt = now, Expires = now + 3600 } },
            AuthorizationData = new AuthorizationData { Tokens = [new EntitlementToken { TokenId = "entitlement", IssuedAt = now, Expires = now + 3600 }] },
        };
        int expired = 0;
        tokens.OnClaimsTokenExpired += () => expired++;

        tokens.UpdateTokenId(tokenId, timeLeft);

        Assert.Equal((claims, entitlements), (tokens.ClaimsTokenValidity, tokens.EntitlementTokensValidity));
        Assert.Equal(claims, tokens.ClaimsTokenValidity);
        Assert.Equal(expiredEvents, expired);
    }
}
