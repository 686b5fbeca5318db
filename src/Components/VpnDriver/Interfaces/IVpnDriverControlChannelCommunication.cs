using System;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// <summary>
/// The part of the driver link that carries the gateways' control channels.
/// </summary>
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;

    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    event Action<bool> OnConnectionChanged;

    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}
