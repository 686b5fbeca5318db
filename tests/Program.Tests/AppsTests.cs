/*
 * Checks how a signed-in client run shows app shortcuts and reacts when one is triggered, driving
 * it through its UI bridge and gateway stub. The first test reads the shortcuts delivered with the
 * site. It then pushes a JSON-RPC app-update whose map renames one app, drops another through a
 * null entry and adds a third. The second test triggers shortcuts and waits for either a weblink
 * or the unsupported-shortcut prompt. States are awaited by predicate, since updates reach the UI
 * asynchronously.
 */
using Program.Tests.TestSupport;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Xunit;

namespace Program.Tests;

public class AppsTests
{
    [Fact]
    public async Task SitesAppsShowAsShortcutsAndTheGatewaysAppUpdateReplacesThem()
    {
        await using SignedInRun run = await SignedInRun.StartAsync();
        await run.Ui.InvokeAsync<object>("ready");
        // The predicate accepts any state, so the first one after "ready" is checked as it comes.
        CurrentStateContract state = await run.NextStateAsync(_ => true);
        Assert.Equal(["Office/wiki Wiki https://wiki.office.test/", "Office/desktop Desktop rdp://desktop.office.test"], Shortcuts(state));

        // "wiki" gets a new name and url, "desktop" is null and goes away, and "shell" is new, so
        // the expected list is wiki followed by shell.
        run.Gateway.Send("""{"jsonrpc":"2.0","method":"app-update","params":{"apps":{"wiki":{"name":"Wiki 2","url":"https://wiki2.office.test/"},"desktop":null,"shell":{"name":"Shell","url":"ssh://shell.office.test"}}}}""");

        // Waiting only on a count of 2 could match the old list, so the predicate also requires
        // "shell" in second place.
        state = await run.NextStateAsync(state => state.AppShortcuts.Count == 2 && state.AppShortcuts[1].Id == "shell");
        Assert.Equal(["Office/wiki Wiki 2 https://wiki2.office.test/", "Office/shell Shell ssh://shell.office.test"], Shortcuts(state));
    }

    [Fact]
    public async Task TriggeredShortcutOpensItsWeblinkOrBringsTheUnsupportedPromptUntilDismissed()
    {
        await using SignedInRun run = await SignedInRun.StartAsync();

        await run.Ui.InvokeAsync<object>("appTriggered", "wiki");
        Assert.Equal("https://wiki.office.test/", await run.Ui.NextAsync<string>("weblink"));

        // The prompt is raised twice and closed once by each dismissal call, so both paths are
        // shown to clear it and to let the shortcut be triggered again.
        foreach (string dismiss in new[] { "respondUnsupportedShortcut", "appCancelled" })
        {
            await run.Ui.InvokeAsync<object>("appTriggered", "desktop");
            CurrentStateContract state = await run.NextStateAsync(state => state.PendingActions.Any(action => action.Type == "unsupportedShortcut"));
            UiActionContract prompt = state.PendingActions.Single(action => action.Type == "unsupportedShortcut");
            Assert.Equal("The shortcut 'Desktop' cannot be opened on this device.", prompt.Message);

            await run.Ui.InvokeAsync<object>(dismiss, prompt.Id);
            await run.NextStateAsync(state => state.PendingActions.All(action => action.Type != "unsupportedShortcut"));
        }
    }

    /// <summary>
    /// Each shortcut becomes "Site/Id Name Url", so a whole ordered list is compared in one
    /// assertion.
    /// </summary>
    private static List<string> Shortcuts(CurrentStateContract state) =>
        state.AppShortcuts.Select(shortcut => $"{shortcut.Site}/{shortcut.Id} {shortcut.Name} {shortcut.Url}").ToList();
}
