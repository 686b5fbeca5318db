/*
 * Tests trusted-network detection. A session suspends when the machine's DNS suffixes include the
 * suffix the controller configures. The device network logic checks suffixes and addresses on a
 * timer, raising suspend, resume and address-change events. The machine's interfaces and suffixes
 * come from a provider whose lists each test sets.
 */
using System.Net.NetworkInformation;
using Program.Tests.TestSupport;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Factory;
using Stubs.Controller;
using Xunit;

namespace Program.Tests;

public class DeviceNetworkTests
{
    /// <summary>
    /// The machine's facts, with the interfaces and DNS suffixes a test gives.
    /// </summary>
    private sealed class GivenNetwork : SystemInformationProvider, ISystemInformationProvider
    {
        /// <summary>
        /// Both lists start empty and can be replaced mid-test, and each check reads whatever is
        /// set at that moment.
        /// </summary>
        public List<NetworkInterface> Interfaces { get; set; } = [];
        public List<string> Suffixes { get; set; } = [];

        IEnumerable<NetworkInterface> ISystemInformationProvider.GetFilteredNetworkInterfaces() => Interfaces;

        IList<string> ISystemInformationProvider.GetFilteredDnsSuffixes() => Suffixes;
    }

    [Fact]
    public async Task SessionSuspendsOnTheTrustedNetwork()
    {
        using ControllerStub controller = ControllerStub.Start(0, ControllerConfigs.With("trustedNetworkCheckDnsSuffix", "corp.test"));
        // The trailing dot of a fully qualified suffix still matches the configured "corp.test".
        var network = new GivenNetwork { Suffixes = ["corp.test."] };
        await using ServiceRun run = await ServiceRun.StartAsync(ServiceRun.ProfilesFolder(controller.ProfileUrl), systemInformationProvider: network);
        await using ServiceRun.Ui ui = await run.ConnectAsync();
        await ui.InvokeAsync<object>("ready", true);

        await ui.StateAsync(state => state.Suspended && state.SessionDetails.SuspendedByPolicy);
    }

    [Fact]
    public async Task ChecksFollowTheSuffixAndTheAddressesOnTheirTimer()
    {
        using DriverTestSession session = new();
        var network = new GivenNetwork();
        session.Tokens.AuthorizationData.TrustedNetworkCheckDnsSuffix = "corp.test";
        // The desktop client type gets working device network logic, while the web client type
        // checked at the end gets NullDeviceNetworkLogic.
        var factory = new ConnectedLogicFactory(session.Tokens, session.Certificates, null, null, network, ClientType.Desktop, null, null, "127.0.0.1", 0);
        using IDeviceNetworkLogic logic = factory.CreateDeviceNetworkLogic(session.SiteStatusProvider);
        int suspended = 0, resumed = 0, addressChanges = 0;
        logic.OnSuspendAsync += () => Task.FromResult(++suspended);
        logic.OnResume += () => resumed++;
        logic.OnIpAddressChange += () => addressChanges++;
        logic.Initialize();

        // The first pass, at 1000 seconds, runs with empty lists. The interfaces and suffix set
        // after it are not read until the next check falls due.
        await logic.ProcessAsync(new Time(1000));
        network.Interfaces = new SystemInformationProvider().GetFilteredNetworkInterfaces().ToList();
        network.Suffixes = ["Corp.Test"];
        await logic.ProcessAsync(new Time(1029));
        // At 1029 seconds, 29 seconds after the first pass, no check has run yet. At 1030 one
        // does: the suffix matches despite its different case, and the real interfaces count as
        // one address change.
        Assert.Equal((0, 0), (suspended, addressChanges));

        await logic.ProcessAsync(new Time(1030));
        Assert.Equal((1, 1), (suspended, addressChanges));
        // With no suffix at the check 30 seconds later the session resumes, and the unchanged
        // addresses raise nothing more.
        network.Suffixes = [];
        await logic.ProcessAsync(new Time(1060));
        Assert.Equal((1, 1, 1), (suspended, resumed, addressChanges));

        Assert.IsType<NullDeviceNetworkLogic>(
            new ConnectedLogicFactory(session.Tokens, null, null, null, network, ClientType.Web, null, null, "127.0.0.1", 0).CreateDeviceNetworkLogic(session.SiteStatusProvider));
    }
}
