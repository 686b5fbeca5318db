/*
 * Turns the gateway contracts of a control-channel config relay into GatewayUpdate objects with
 * name, hostname and weight. ControlChannelReceiver then uses these to rebuild the entitlement
 * token's gateway list. ToString on both types produces readable log text.
 */
using System.Linq;
using System.Collections.Generic;
using ControlChannelGatewayConfigRelayContract = Shared.Client.Logic.Components.ControlChannel.Contracts.GatewayConfigRelayContract;
using ControlChannelGatewayContract = Shared.Client.Logic.Components.ControlChannel.Contracts.GatewayUpdateContract;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class GatewayConfigRelay
{
    public List<GatewayUpdate> Gateways { get; }

    public GatewayConfigRelay(IEnumerable<ControlChannelGatewayContract> gateways)
    {
        // ToList reads the source contracts once, so later reads of Gateways do not go back to the
        // contract sequence.
        Gateways = gateways.Select(gateway => new GatewayUpdate
        {
            Name = gateway.Name,
            Hostname = gateway.Hostname,
            Weight = gateway.Weight,
        })
        .ToList();
    }

    public override string ToString()
    {
        return $"[GatewayConfigRelay: Gateways [{string.Join(", ", Gateways)}]]";
    }
}

public class GatewayUpdate
{
    public string Name { get; init; } = null!;
    public string Hostname { get; init; } = null!;
    public int Weight { get; init; }

    public override string ToString()
    {
        return $"[GatewayUpdate: Name '{Name}', Hostname '{Hostname}', Weight {Weight}]";
    }
}
