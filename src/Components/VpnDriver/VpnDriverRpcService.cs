/*
 * Serves as the RPC target for the driver's notifications. Each attributed method takes the
 * notification's parameters and passes them, unchanged or converted, to the matching handler on
 * the owner link object.
 */
using System.Collections.Generic;
using System.Text.Json;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The JSON-RPC target the driver's notifications are delivered to; each goes to a Handle* method
/// of the owner. The driver sends them with named parameters, under these method names.
/// </summary>
public class VpnDriverRpcService
{
    /// <summary>
    /// These strings must match the method names the driver sends; if one is renamed, that
    /// notification no longer reaches its handler.
    /// </summary>
    public const string StatusMethod = "status";
    public const string LogMethod = "log";
    public const string ErrorMethod = "error";
    public const string SendToMethod = "send-to";
    public const string SendToErrorMethod = "send-to-error";
    public const string PauseResumeMethod = "pause-resume";
    public const string NetworkIdleMethod = "network-idle";

    private readonly VpnDriverCommunication _owner;

    public VpnDriverRpcService(VpnDriverCommunication owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Parameters are bound by name, so renaming sites, ip4 or ip6 would stop the values from
    /// arriving.
    /// </summary>
    [JsonRpcMethod(StatusMethod)]
    public void Status(Dictionary<string, SiteStatus> sites, string ip4, string ip6)
    {
        _owner.HandleOnStatusDelegate(sites, ip4, ip6);
    }

    [JsonRpcMethod(LogMethod)]
    public void Log(string logMessage)
    {
        _owner.HandleOnLogDelegate(logMessage);
    }

    [JsonRpcMethod(ErrorMethod)]
    public void Error(int code, string message)
    {
        // The integer is cast without any check, so an unknown code arrives as an undefined enum
        // value.
        _owner.HandleError((VpnErrorCode)code, message);
    }

    [JsonRpcMethod(SendToMethod)]
    public void SendTo(string id, string siteId, JsonElement message)
    {
        // The message stays a raw JsonElement for the owner to interpret.
        _owner.HandleOnSendToMessage(id, siteId, message);
    }

    [JsonRpcMethod(SendToErrorMethod)]
    public void SendToError(string id, string siteId)
    {
        _owner.HandleOnSendToError(id, siteId);
    }

    [JsonRpcMethod(PauseResumeMethod)]
    public void PauseResume(bool pause)
    {
        _owner.HandlePauseResume(pause);
    }

    [JsonRpcMethod(NetworkIdleMethod)]
    public void NetworkIdle(uint secondsIdle)
    {
        _owner.HandleNetworkIdleStatus(secondsIdle);
    }
}
