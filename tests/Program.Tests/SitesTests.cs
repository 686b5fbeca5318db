using Program.Tests.TestSupport;
using Shared.Client.Logic.Components.Sites.Types;
using Xunit;

namespace Program.Tests;

public class SitesTests
{
    [Fact]
    public async Task SiteIsConnectedThenUpOnceTheGatewaySaysReady()
    {
        using DriverTestSession session = new(readyOnOpen: false);

        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Connected);
        session.Gateway.Send("ready");
        await session.ProcessUntilAsync(() => session.SiteStatus == SiteStatus.Up);
    }
}
