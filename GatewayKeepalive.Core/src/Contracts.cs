/*
 * Immutable records for one health-check pass and the app's overall status; AppStatus.Initial is
 * the starting value, with Initializing mode, Paused policy, no network or health data and zero
 * counters.
 */
namespace GatewayKeepalive.Core;

public sealed record HealthReport(ProbeResult[] Checks, bool ProxyHealthy, bool InternetHealthy, DateTimeOffset CheckedAt);

public sealed record AppStatus(
    NetworkMode Mode,
    ControlPolicy Policy,
    NetworkSnapshot? Network,
    HealthReport? Health,
    int SuccessCount,
    int FailureCount,
    string Message,
    DateTimeOffset? LastSwitchAt = null)
{
    public string? LastEvent { get; init; }
    public DateTimeOffset? LastEventAt { get; init; }
    public NetworkMode ActivePath { get; init; }

    public static AppStatus Initial { get; } = new(NetworkMode.Initializing, ControlPolicy.Paused, null, null, 0, 0, "请先选择网卡并保存配置");
}
