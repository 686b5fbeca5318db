using Program.Tests.TestSupport;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using StreamJsonRpc;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class ProfilesTests
{
    private const string Ca = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=Office", "127.0.0.1:9443/local/Office", null, null)]
    [InlineData("https://127.0.0.1/?ca=" + Ca + "&idp=my%20idp&name=Two+words&group=eu&weight=0", "127.0.0.1:443/my idp/Two words", "eu", 0u)]
    [InlineData("https://127.0.0.1:9443/?name=Office&idp=local&ca=" + "0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF" + "&group=eu",
        "127.0.0.1:9443/local/Office", "eu", null)]
    public void ProfileUrlGivesTheProfile(string url, string id, string group, uint? weight)
    {
        Profile profile = Profile.FromUrl(url);

        Assert.Equal(id, profile.ExtractedId);
        Assert.Equal(Ca, profile.CaFingerprint);
        Assert.Equal(id.Split('/')[1], profile.IdentityProvider.Name);
        Assert.Equal(id.Split('/')[2], profile.Name);
        Assert.Equal(id.Split('/')[0], $"{profile.ControllerUrl.Url.Host}:{profile.ControllerUrl.Url.Port}");
        Assert.Equal("/", profile.ControllerUrl.Url.PathAndQuery);
        Assert.Equal(group, profile.Grouping?.Name);
        Assert.Equal(weight, profile.Grouping?.Weight);
        // Stored profiles are kept as their URLs.
        Assert.Equal(profile.ToUrl(), Profile.FromUrl(profile.ToUrl()).ToUrl());
        Assert.Equal(id, Profile.FromUrl(profile.ToUrl()).ExtractedId);
    }

    [Theory]
    [InlineData("https://127.0.0.1:9443/?idp=local&name=Office", "'ca' is missing")]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&name=Office", "'idp' is missing")]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=", "'name' is missing")]
    [InlineData("https://127.0.0.1:9443/?ca=12ab&idp=local&name=Office", "'ca' is not")]
    [InlineData("https://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=Office&group=eu&weight=high", "'weight'")]
    [InlineData("http://127.0.0.1:9443/?ca=" + Ca + "&idp=local&name=Office", "https")]
    [InlineData("%%garbled://", "https")]
    public void BadProfileUrlIsRefusedWithTheReason(string url, string reason)
    {
        var exception = Assert.Throws<ErrorMessageException>(() => Profile.FromUrl(url));

        Assert.StartsWith("The profile URL is not valid", exception.Message);
        Assert.Contains(reason, exception.Message);
    }

    /// <summary>
    /// The run through the UI: each selection is processed by SessionCollectionLogic, which
    /// creates the profile's session through the factory; the session waits at the login action.
    /// </summary>
    [Fact]
    public async Task ProfilesAreAddedSwitchedRemovedAndComeBackAfterARestart()
    {
        using ControllerStub first = ControllerStub.Start(0), second = ControllerStub.Start(0);
        string firstId = Profile.FromUrl(first.ProfileUrl).ExtractedId, secondId = Profile.FromUrl(second.ProfileUrl).ExtractedId;
        string folder;
        await using (ServiceRun run = await ServiceRun.StartAsync())
        {
            folder = run.Folder;
            await using ServiceRun.Ui ui = await run.ConnectAsync();
            await ui.InvokeAsync<object>("setProvidedUrl", first.ProfileUrl);
            await ui.InvokeAsync<object>("setProvidedUrl", second.ProfileUrl);
            CurrentStateContract state = await ui.StateAsync(s => s.SelectedProfile == secondId && s.PendingActions.Count > 0);
            Assert.Equal([firstId, secondId], state.Profiles.Select(p => p.Id));
            Assert.Equal(ConnectionStatus.Disconnected, state.ConnectionStatus);
            Assert.Equal("CredentialsLoginAction", Assert.Single(state.PendingActions).Type);
            Assert.Null(state.PendingActions[0].ErrorMessage);

            Assert.False(await ui.InvokeAsync<bool>("validateUrl", "https://127.0.0.1:1/?ca=&idp=local"));
            var refused = await Assert.ThrowsAsync<RemoteInvocationException>(() =>
                ui.InvokeAsync<object>("setProvidedUrl", first.ProfileUrl.Replace("&name=", "&other=")));
            Assert.Contains("'name' is missing", refused.Message);

            await ui.InvokeAsync<object>("setProfile", firstId);
            await ui.StateAsync(s => s.SelectedProfile == firstId);

            await ui.InvokeAsync<object>("removeProfile", secondId);
            await ui.StateAsync(s => s.Profiles.Count == 1);

            // Adding a URL again selects it; removing the selected profile selects the one left.
            await ui.InvokeAsync<object>("setProvidedUrl", second.ProfileUrl);
            await ui.InvokeAsync<object>("setProvidedUrl", second.ProfileUrl);
            await ui.StateAsync(s => s.SelectedProfile == secondId && s.Profiles.Count == 2);
            await ui.InvokeAsync<object>("removeProfile", secondId);
            state = await ui.StateAsync(s => s.SelectedProfile == firstId && s.Profiles.Count == 1);
            Assert.Equal(firstId, state.Profiles[0].Id);
        }

        await using (ServiceRun restarted = await ServiceRun.StartAsync(folder))
        {
            await using ServiceRun.Ui ui = await restarted.ConnectAsync();
            await ui.InvokeAsync<object>("ready");
            CurrentStateContract state = await ui.StateAsync(s => s.SelectedProfile != null);
            Assert.Equal(firstId, state.SelectedProfile);
            Assert.Equal([firstId], state.Profiles.Select(p => p.Id));
        }
    }
}
