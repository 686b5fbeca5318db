/*
 * Tests how the client chooses among profiles of one group by weight, mostly with a weight-1
 * primary and a weight-0 fallback on two controllers. The client switches to the fallback while
 * the primary can't be reached and offers to reconnect once it can. Other tests cover aborting a
 * selection stuck on a controller that never answers, and the selection rule itself, using
 * sessions built by a DispatchProxy that answers only three members. The last test covers the rule
 * that sites count as unavailable once none has been Up for a minute.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Program.Tests.TestSupport;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class FailoverTests
{
    /// <summary>
    /// Signed in to a profile means it is selected and its session reports at least one site.
    /// </summary>
    private static bool SignedIn(CurrentStateContract state, Profile profile) =>
        state.SelectedProfile == profile.ExtractedId && state.SessionDetails.Sites.Count > 0;

    [Fact]
    public async Task FallbackTakesOverWhileThePrimaryIsDownAndOffersToReconnectOnceItIsBack()
    {
        using ControllerStub primary = ControllerStub.Start(0), fallback = ControllerStub.Start(0);
        Profile primaryProfile = Profile.FromUrl(primary.ProfileUrl + "&group=office&weight=1");
        Profile fallbackProfile = Profile.FromUrl(fallback.ProfileUrl + "&group=office&weight=0");
        string folder = ServiceRun.ProfilesFolder(primaryProfile.ToUrl(), fallbackProfile.ToUrl());
        // Stopping the primary before the service starts sends the first selection to the
        // fallback.
        primary.StopListening();

        await using ServiceRun run = await ServiceRun.StartAsync(folder);
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        await ui.InvokeAsync<object>("ready", true);
        await ui.StateAsync(state => SignedIn(state, fallbackProfile));

        // Once the primary listens again, the client offers the move instead of making it, and the
        // offer names the primary profile.
        primary.Listen();
        CurrentStateContract offered = await ui.StateAsync(state => state.PendingActions.Any(action => action.Type == "reconnectFallbackProfile"));
        UiActionContract offer = offered.PendingActions.Single(action => action.Type == "reconnectFallbackProfile");
        Assert.Contains(primaryProfile.Name, offer.Message);

        // Only answering the offer moves the session to the primary.
        await ui.InvokeAsync<object>("respondReconnectFallbackProfile", offer.Id);
        await ui.StateAsync(state => SignedIn(state, primaryProfile));
    }

    [Fact]
    public async Task FallbackTakesOverWhenThePrimaryStopsWhileSignedIn()
    {
        using ControllerStub primary = ControllerStub.Start(0, ControllerConfigs.With("claimsTokenMinutes", 0.1)), fallback = ControllerStub.Start(0);
        Profile primaryProfile = Profile.FromUrl(primary.ProfileUrl + "&group=office&weight=1");
        Profile fallbackProfile = Profile.FromUrl(fallback.ProfileUrl + "&group=office&weight=0");
        await using ServiceRun run = await ServiceRun.StartAsync(ServiceRun.ProfilesFolder(primaryProfile.ToUrl(), fallbackProfile.ToUrl()));
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        await ui.InvokeAsync<object>("ready", true);
        await ui.StateAsync(state => SignedIn(state, primaryProfile));

        // The refresh of the six-second claims token finds the primary gone.
        primary.StopListening();
        await ui.StateAsync(state => SignedIn(state, fallbackProfile));
    }

    [Fact]
    public async Task AbortEndsASelectionThatWaitsOnAController()
    {
        // A primary that takes connections and never answers them.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener accepts the client's connection but never sends anything, so a selection
        // trying this controller waits on it.
        silent.Start();
        using ControllerStub fallback = ControllerStub.Start(0);
        // Swaps the silent listener's port into the fallback's profile URL and gives it weight 1,
        // so the primary points at the controller that never answers.
        string primaryUrl = fallback.ProfileUrl.Replace($":{fallback.Port}/", $":{((IPEndPoint)silent.LocalEndpoint).Port}/") + "&group=office&weight=1";
        string folder = ServiceRun.ProfilesFolder(primaryUrl, fallback.ProfileUrl + "&group=office&weight=0");

        await using ServiceRun run = await ServiceRun.StartAsync(folder);
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        using TcpClient tried = await silent.AcceptTcpClientAsync().WaitAsync(ServiceRun.Timeout);
        await ui.InvokeAsync<object>("abortProfileSelection");

        // Well before the controller's connection timeout; without a previous profile the weighted
        // pick keeps the primary.
        await ui.StateAsync(state => state.SelectedProfile == Profile.FromUrl(primaryUrl).ExtractedId, 5);
        silent.Stop();
    }

    /// <summary>
    /// Columns are: primary reachable (null when it gives no answer), seconds since the primary was
    /// found unavailable (0 for never), fallback reachable, fallback found unavailable lately,
    /// profile selected, and fallback tried. Rows three and four bound the window: 10 seconds ago
    /// moves the primary behind the fallback, 61 seconds ago no longer does.
    /// </summary>
    [Theory]
    [InlineData(true, 0, true, false, "primary", false)]
    [InlineData(false, 0, true, false, "fallback", true)]
    [InlineData(true, 10, true, false, "fallback", true)]
    [InlineData(true, 61, true, false, "primary", false)]
    [InlineData(false, 0, true, true, "fallback", true)]
    [InlineData(false, 0, false, false, "primary", true)]
    [InlineData(null, 0, true, false, "primary", false)]
    public async Task SelectionTakesTheFirstReachableByPriorityTryingOnesFoundUnavailableLatelyLast(
        bool? primaryReachable, int primaryUnavailableSecondsAgo, bool fallbackReachable, bool fallbackUnavailableLately,
        string selected, bool fallbackTried)
    {
        // Both sessions' unavailable times are measured against this same instant passed to the
        // selection.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The fallback comes first in the list: priority, not order, puts it last.
        ISessionLogic fallback = FakeSession.Create("fallback", 0, fallbackReachable, fallbackUnavailableLately ? now.AddSeconds(-10) : default);
        ISessionLogic primary = FakeSession.Create("primary", 1, primaryReachable,
            primaryUnavailableSecondsAgo == 0 ? default : now.AddSeconds(-primaryUnavailableSecondsAgo));

        // As the rows show, the fallback is tried only after the primary answers unreachable or
        // has been found unavailable lately. A fallback found unavailable lately still wins over
        // an unreachable primary. When both answer unreachable, the primary is returned, and a
        // null answer from the primary is taken without trying the fallback.
        ISessionLogic result = await new List<ISessionLogic> { fallback, primary }.SelectSessionLogicAsync(now, CancellationToken.None);

        Assert.Equal(selected, result.Profile.Name);
        // Tries counts IsControllerReachable calls, so it tells whether selection asked the
        // fallback's controller.
        Assert.Equal(fallbackTried, ((FakeSession)(object)fallback).Tries > 0);
    }

    [Fact]
    public async Task SitesCountAsUnavailableOnceAllHaveBeenDownForAMinute()
    {
        using DriverTestSession session = new();
        int raised = 0;
        // Counts raises; the handler's result is always true.
        session.SitesLogic.OnAllSitesUnavailableAsync += () => Task.FromResult(++raised > 0);
        // Reports the one site with the given status at the given second; changed says whether the
        // site list changed.
        Task Sync(string status, bool changed, double seconds) => session.SitesLogic.SynchronizeSitesAsync(
            new Sites(new Dictionary<string, SiteStatus> { [session.SiteName] = new() { Status = status } }), changed, new Time(seconds));

        // Connected is not Up. Counting from 1000, a minute is reached at 1060 but not at 1059,
        // and the event is raised only once while the state persists at 1061.
        await Sync(SiteStatus.Connected, true, 1000);
        await Sync(SiteStatus.Connected, false, 1059);
        Assert.Equal(0, raised);
        await Sync(SiteStatus.Connected, false, 1060);
        await Sync(SiteStatus.Connected, false, 1061);
        Assert.Equal(1, raised);
        // The Up report at 1200 stops the count, which starts again at the Disconnected report at
        // 1201. At 1260 only 59 seconds have passed, so nothing more is raised.
        await Sync(SiteStatus.Up, true, 1200);
        await Sync(SiteStatus.Disconnected, true, 1201);
        await Sync(SiteStatus.Disconnected, false, 1260);
        Assert.Equal(1, raised);
    }

    /// <summary>
    /// A session with only a profile, an unavailable time and a controller that answers as given.
    /// </summary>
    public class FakeSession : DispatchProxy
    {
        /// <summary>
        /// What the proxied members return: the profile, the time the session was found
        /// unavailable, and the reachability answer.
        /// </summary>
        private Profile _profile;
        private DateTimeOffset _unavailableAt;
        private bool? _reachable;

        public int Tries { get; private set; }

        /// <summary>
        /// Create builds a proxy that is itself a FakeSession, so the cast reaches its fields.
        /// </summary>
        public static ISessionLogic Create(string name, uint weight, bool? reachable, DateTimeOffset unavailableAt)
        {
            ISessionLogic session = Create<ISessionLogic, FakeSession>();
            var fake = (FakeSession)(object)session;
            fake._profile = new Profile { Name = name, ExtractedId = name, Grouping = new ProfileGrouping { Name = "office", Weight = weight } };
            fake._reachable = reachable;
            fake._unavailableAt = unavailableAt;
            return session;
        }

        /// <summary>
        /// Only three members are answered, and any other call throws NotSupportedException, so a
        /// test fails if selection uses another member.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            Tries += targetMethod.Name == "IsControllerReachable" ? 1 : 0;
            return targetMethod.Name switch
            {
                "get_Profile" => _profile,
                "get_UnavailableAt" => _unavailableAt,
                "IsControllerReachable" => Task.FromResult(_reachable),
                _ => throw new NotSupportedException(targetMethod.Name),
            };
        }
    }
}
