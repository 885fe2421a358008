/*
 * Enumerations for the user-chosen control policy and the network modes the application reports.
 */
using System.Text.Json.Serialization;

namespace GatewayKeepalive.Core;

public enum ControlPolicy
{
    Auto,
    ForceDirect,
    ForceProxy,
    Paused,
}

public enum NetworkMode
{
    Initializing,
    Direct,
    Proxy,
    Switching,
    Degraded,
    Disconnected,
    ExternalConfiguration,
    RecoveryRequired,
}
