using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The driver is sent the lowercased member name ("tls", "dtls", "quic").
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<VpnProtocol>))]
public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic,
}
