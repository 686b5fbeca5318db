using OtpNet;
using Program.Tests.TestSupport;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Xunit;

namespace Program.Tests;

public class RemediesTests
{
    // The second-factor providers of stubs/controller.json.
    private const string Authenticator = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c01";
    private const string Radius = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c02";
    private const string Push = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c03";
    private const string SecurityKey = "0b6a1c2d-3e4f-4a5b-8c6d-7e8f9a0b1c04";

    private static RemedyOtp Otp(string id, string providerId, string groupId = null) =>
        new("Enter your code.", new RemedyProperties("otp", new Guid(providerId), "Second factor"), id, groupId);

    private static RemedyEnterPassword Password(string id, string groupId = null) =>
        new("Enter your password.", new RemedyProperties("password", (string)null, "Password"), id, groupId);

    private static Task SubmitAsync<T>(T action, Action<T> answer) where T : UserAction
    {
        answer(action);
        return action.SubmitAsync();
    }

    [Fact]
    public async Task MessageIsShownUntilTheUserDismissesIt()
    {
        await using var session = await RemedySession.StartAsync();
        await session.ConsumeAsync(new RemedyDisplayMessage("The printer is offline.", "message", null));
        var message = session.Pending<DisplayMessageAction>("message");
        Assert.Equal(("displayMessage", ActionState.WAITING), (message.Type, message.State));

        await message.SubmitAsync();
        await session.ProcessUntilAsync(() => session.ActionCenter.GetPendingConsumerActions().Count == 0);
    }

    [Fact]
    public async Task ReasonIsCarriedByTheUntrustedClaims()
    {
        await using var session = await RemedySession.StartAsync();
        await session.ConsumeAsync(new RemedyReason("Why do you need the lab?", new RemedyProperties("lab", Guid.Empty, "Reason"), "reason", null));

        await SubmitAsync(session.Pending<ReasonAction>("reason"), action => action.Reason = "Fixing the printer");
        await session.ProcessUntilAsync(() => session.ActionCenter.GetPendingConsumerActions().Count == 0);

        Assert.Equal("Fixing the printer", session.DeviceClaims.DeviceClaimsToken.Reasons["lab"]);
    }

    [Theory]
    [InlineData(Authenticator)]
    [InlineData(Push)]
    [InlineData(SecurityKey)]
    public async Task AcceptedOtpBringsANewClaimsTokenAndRemovesThePrompt(string providerId)
    {
        await using var session = await RemedySession.StartAsync();
        await session.ConsumeAsync(Otp("otp", providerId));
        var claimsToken = session.Tokens.ClaimsToken;

        var action = session.Pending<OtpAction>("otp");
        await SubmitAsync(action, otp =>
        {
            switch (otp)
            {
                case MfaCodeAction code:
                    code.Otp = new Totp(Base32Encoding.ToBytes(((SecretOtp)code.Seed).Secret)).ComputeTotp();
                    break;
                case MfaFido2Action key:
                    key.Pin = "1234";
                    break;
            }
        });
        if (action is MfaPushAction)
        {
            Assert.True(session.Controller.ApprovePush("alice"));
        }

        await session.ProcessUntilAsync(() => action.State == ActionState.FINISHED);
        Assert.NotSame(claimsToken, session.Tokens.ClaimsToken);
    }

    [Fact]
    public async Task AnsweringOnePromptOfAOneOfGroupRemovesItsGroupsOnly()
    {
        await using var session = await RemedySession.StartAsync();
        await session.ConsumeAsync(Otp("code", Authenticator, "gateway-1"));
        await session.ConsumeAsync(Password("password", "gateway-1"));
        await session.ConsumeAsync(new RemedyDisplayMessage("Or ask the help desk.", "message", "gateway-1"));
        // Another gateway's group with the same password prompt, and a prompt of a third group.
        await session.ConsumeAsync(Password("password", "gateway-2"));
        await session.ConsumeAsync(new RemedyDisplayMessage("Both gateways ask.", "other", "gateway-2"));
        await session.ConsumeAsync(new RemedyReason("Why?", new RemedyProperties("why", Guid.Empty, "Reason"), "reason", "gateway-3"));
        Assert.Equal(5, session.ActionCenter.GetPendingConsumerActions().Count);
        var claimsToken = session.Tokens.ClaimsToken;

        var password = session.Pending<EnterPasswordCredentialsAction>("password");
        await SubmitAsync(password, action => action.Password = "alice-password");
        await session.ProcessUntilAsync(() => password.State == ActionState.FINISHED);

        Assert.Equal(["reason"], session.ActionCenter.GetPendingConsumerActions().Cast<IUserAction>().Select(action => action.Id));
        Assert.NotSame(claimsToken, session.Tokens.ClaimsToken);
    }

    [Fact]
    public async Task WrongAnswersLeaveTheirPromptsWithTheirMessages()
    {
        await using var session = await RemedySession.StartAsync();
        await session.ConsumeAsync(Otp("code", Authenticator));
        await session.ConsumeAsync(Otp("radius", Radius));
        await session.ConsumeAsync(Otp("key", SecurityKey));
        await session.ConsumeAsync(Password("password"));
        var claimsToken = session.Tokens.ClaimsToken;
        var code = session.Pending<MfaCodeAction>("code");
        var radius = session.Pending<MfaCodeAction>("radius");
        var radiusState = ((RadiusChallenge)radius.Seed).State;
        var key = session.Pending<MfaFido2Action>("key");
        var password = session.Pending<EnterPasswordCredentialsAction>("password");

        await SubmitAsync(code, action => action.Otp = "000000");
        await SubmitAsync(radius, action => action.Otp = "wrong");
        await SubmitAsync(key, _ => { });
        await SubmitAsync(password, action => action.Password = "wrong");
        UserAction[] actions = [code, radius, key, password];
        await session.ProcessUntilAsync(() => actions.All(action => action.State == ActionState.WAITING && action.ErrorMessage != null));

        Assert.Equal("The one-time password is not valid.", code.ErrorMessage.Message);
        // A refused RADIUS answer brings a new challenge.
        Assert.Equal("The one-time password is not valid.", radius.ErrorMessage.Message);
        Assert.NotEqual(radiusState, ((RadiusChallenge)radius.Seed).State);
        Assert.Equal(("mfaFido2Pin", "Enter the PIN of your security key."), (key.Type, key.ErrorMessage.Message));
        Assert.Equal("Invalid user name or password.", password.ErrorMessage.Message);

        await SubmitAsync(key, action => (action.Pin, action.ErrorMessage) = ("0000", null));
        await session.ProcessUntilAsync(() => key.State == ActionState.WAITING && key.ErrorMessage != null);
        Assert.Equal("Verifying with the security key failed.", key.ErrorMessage.Message);
        Assert.Same(claimsToken, session.Tokens.ClaimsToken);
    }
}
