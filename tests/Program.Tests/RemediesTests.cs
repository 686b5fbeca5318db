using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using OtpNet;
using Program.Tests.TestSupport;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Xunit;

namespace Program.Tests;

public class RemediesTests
{
    // The second-factor providers of the controller stand-in.
    private const string Authenticator = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c01";
    private const string Radius = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c02";
    private const string Push = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c03";
    private const string SecurityKey = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c04";

    private static string Remedy(string method, object parameters) => JsonSerializer.Serialize(new { jsonrpc = "2.0", method, @params = parameters });

    private static object Otp(string id, string providerId) =>
        new { type = "otp-authentication", message = "Enter your code.", providerId, claimSuffix = "otp", actionIdentifier = id };

    private static object Password(string id) =>
        new { type = "password-authentication", message = "Enter your password.", claimSuffix = "password", actionIdentifier = id };

    private static object Message(string id) => new { type = "display-message", message = "Or call the help desk.", actionIdentifier = id };

    private static string OneOf(string groupId, params object[] actions) => Remedy("remedy-actions-one-of", new { groupId, displayName = "Check", actions });

    private static UiActionContract Pending(CurrentStateContract state, string id) => state.PendingActions.FirstOrDefault(action => action.Id == id);

    /// <summary>
    /// The gateway stand-in sends the remedies; the first currentState with all the prompts.
    /// </summary>
    private static async Task<CurrentStateContract> AskAsync(SignedInRun run, string[] ids, params string[] remedies)
    {
        foreach (var remedy in remedies)
        {
            Assert.Equal(1, run.Gateway.Send(remedy));
        }

        return await run.NextStateAsync(state => ids.All(id => Pending(state, id) != null));
    }

    /// <summary>
    /// The tokens of each authorization the gateway gets from now on.
    /// </summary>
    private static ConcurrentQueue<JsonNode> Authorizations(SignedInRun run)
    {
        ConcurrentQueue<JsonNode> authorizations = [];
        run.Gateway.OnMessage += (_, message) =>
        {
            if (JsonNode.Parse(message) is JsonObject request && request["method"]?.ToString() == "authorize")
            {
                authorizations.Enqueue(request["params"]);
            }
        };
        return authorizations;
    }

    [Fact]
    public async Task MessageIsShownUntilTheUserDismissesIt()
    {
        await using var run = await SignedInRun.StartAsync();
        var state = await AskAsync(run, ["m1"], Remedy("display-message", new { message = "The printer is offline.", actionIdentifier = "m1" }));
        Assert.Equal(("displayMessage", "The printer is offline."), (Pending(state, "m1").Type, Pending(state, "m1").Message));

        await run.Ui.InvokeAsync<object>("respondMessage", "m1");
        await run.NextStateAsync(state => Pending(state, "m1") == null);
    }

    [Fact]
    public async Task ReasonIsCarriedByTheGatewaysNextAuthorization()
    {
        await using var run = await SignedInRun.StartAsync();
        var authorizations = Authorizations(run);
        await AskAsync(run, ["r1"], Remedy("reason", new { message = "Why the lab?", claimSuffix = "lab", actionIdentifier = "r1" }));

        await run.Ui.InvokeAsync<object>("respondReason", "r1", "Fixing the printer");
        await run.NextStateAsync(state => Pending(state, "r1") == null);
        await SignedInRun.UntilAsync(() => authorizations.Any(tokens => tokens["untrustedClaimsToken"]?.ToString().Split('.') is [_, var claims, _]
            && JsonNode.Parse(Base64Url.DecodeFromChars(claims))?["reasons"]?["lab"]?.ToString() == "Fixing the printer"));
    }

    [Theory]
    [InlineData(Authenticator, "mfaCode")]
    [InlineData(Push, "mfaPush")]
    [InlineData(SecurityKey, "mfaFido2")]
    [InlineData(null, "enterPasswordCredentials")]
    public async Task AcceptedOtpOrPasswordMakesTheGatewayAuthorizeAgain(string providerId, string type)
    {
        await using var run = await SignedInRun.StartAsync();
        var remedy = providerId == null ? Remedy("password-authentication", Password("o1")) : Remedy("otp-authentication", Otp("o1", providerId));
        var prompt = Pending(await AskAsync(run, ["o1"], remedy), "o1");
        Assert.Equal(type, prompt.Type);
        var authorizations = Authorizations(run);

        switch (type)
        {
            case "mfaCode":
                string secret = ((JsonElement)prompt.Seed).GetProperty("Secret").GetString();
                await run.Ui.InvokeAsync<object>("respondMfaCode", "o1", new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp());
                break;
            case "mfaPush":
                await run.Ui.InvokeAsync<object>("respondMfaPush", "o1");
                Assert.True(run.Controller.ApprovePush("alice"));
                break;
            case "mfaFido2":
                await run.Ui.InvokeAsync<object>("respondMfaFido2", "o1");
                await run.NextStateAsync(state => Pending(state, "o1")?.Type == "mfaFido2Pin");
                await run.Ui.InvokeAsync<object>("respondMfaFido2Pin", "o1", "1234");
                break;
            default:
                await run.Ui.InvokeAsync<object>("respondEnterPassword", "o1", "pw");
                break;
        }

        await run.NextStateAsync(state => Pending(state, "o1") == null);
        await SignedInRun.UntilAsync(() => !authorizations.IsEmpty);
    }

    [Fact]
    public async Task AnsweringOnePromptOfAOneOfGroupRemovesItsGroupsOnly()
    {
        await using var run = await SignedInRun.StartAsync();
        // A second group with the same password prompt, and a prompt of a third group.
        await AskAsync(run, ["o1", "p1", "m1", "m2", "r1"],
            OneOf("gateway-1", Otp("o1", Authenticator), Password("p1"), Message("m1")),
            OneOf("gateway-2", Password("p1"), Message("m2")),
            OneOf("gateway-3", new { type = "reason", message = "Why?", claimSuffix = "why", actionIdentifier = "r1" }));

        await run.Ui.InvokeAsync<object>("respondEnterPassword", "p1", "pw");
        var state = await run.NextStateAsync(state => Pending(state, "p1") == null);
        Assert.Equal(["r1"], state.PendingActions.Select(action => action.Id).Where(id => id != "message-of-the-day"));
    }

    [Fact]
    public async Task WrongAnswersLeaveTheirPromptsWithTheirMessages()
    {
        await using var run = await SignedInRun.StartAsync();
        var asked = await AskAsync(run, ["o1", "o2", "o3", "p1"],
            OneOf("g1", Otp("o1", Authenticator)), OneOf("g2", Otp("o2", Radius)), OneOf("g3", Otp("o3", SecurityKey)), OneOf("g4", Password("p1")));
        string State(CurrentStateContract state) => ((JsonElement)Pending(state, "o2").Seed).GetProperty("State").GetString();

        await run.Ui.InvokeAsync<object>("respondMfaCode", "o1", "000000");
        await run.Ui.InvokeAsync<object>("respondMfaCode", "o2", "wrong");
        await run.Ui.InvokeAsync<object>("respondMfaFido2", "o3");
        await run.Ui.InvokeAsync<object>("respondEnterPassword", "p1", "wrong");
        var refused = await run.NextStateAsync(state => new[] { "o1", "o2", "o3", "p1" }.All(id => Pending(state, id)?.ErrorMessage != null));

        Assert.Equal("The one-time password is not valid.", Pending(refused, "o1").ErrorMessage);
        // A refused RADIUS answer brings a new challenge.
        Assert.Equal("The one-time password is not valid.", Pending(refused, "o2").ErrorMessage);
        Assert.NotEqual(State(asked), State(refused));
        Assert.Equal(("mfaFido2Pin", "Enter the PIN of your security key."), (Pending(refused, "o3").Type, Pending(refused, "o3").ErrorMessage));
        Assert.Equal("Invalid user name or password.", Pending(refused, "p1").ErrorMessage);

        await run.Ui.InvokeAsync<object>("respondMfaFido2Pin", "o3", "0000");
        await run.NextStateAsync(state => Pending(state, "o3")?.ErrorMessage == "Verifying with the security key failed.");
    }
}
