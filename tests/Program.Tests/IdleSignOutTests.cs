using Program.Tests.TestSupport;
using Shared.Client.App;
using Shared.Client.Resources;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class IdleSignOutTests
{
    private sealed class IdlePlatformTools : PlatformTools
    {
        public int Idle { get; set; }

        public override int UserSecondsIdle => Idle;
    }

    [Fact]
    public async Task InactivityTimeoutSignsTheIdleUserOutWithTheMessage()
    {
        using ControllerStub controller = ControllerStub.Start(0, ControllerConfigs.With("inactivityTimeoutMinutes", 1));
        var platformTools = new IdlePlatformTools { Idle = 60 };
        await using ServiceRun run = await ServiceRun.StartAsync(ServiceRun.ProfilesFolder(controller.ProfileUrl), platformTools: platformTools);
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        await ui.InvokeAsync<object>("ready", true);
        await ui.StateAsync(state => state.SessionDetails.Sites.Count > 0);

        platformTools.Idle = 61;

        await ui.StateAsync(state => state.SessionDetails.Sites.Count == 0 &&
            state.PendingActions.Any(action => action.ErrorMessage == I18NHelper.Localize("Warning.SignOutAfterIdle")));
    }
}
