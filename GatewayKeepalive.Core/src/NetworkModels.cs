/*
 * Immutable records describe an adapter, its routes, DNS settings, a timestamped snapshot
 * combining them, and a named probe's outcome; only the snapshot derives values, taking its
 * gateway from the lowest-metric route.
 */
namespace GatewayKeepalive.Core;

public sealed record AdapterInfo(
    Guid Id,
    int Index,
    string Name,
    bool Up,
    Ipv4Address[] Addresses,
    uint InterfaceMetric,
    string NetworkFingerprint);

public sealed record RouteEntry(
    string Gateway,
    uint Metric,
    ulong InterfaceLuid,
    uint InterfaceIndex,
    uint Protocol = 3,
    uint ValidLifetime = 0xffffffff,
    uint PreferredLifetime = 0xffffffff,
    bool Publish = false,
    bool Immortal = false);

public sealed record DnsConfiguration(
    bool Automatic,
    string[] Servers,
    string[] ProfileServers)
{
    /// <summary>
    /// One shared instance meaning automatic DNS with both server lists empty.
    /// </summary>
    public static DnsConfiguration Auto { get; } = new(true, [], []);
}

public sealed record NetworkSnapshot(
    AdapterInfo Adapter,
    RouteEntry[] Routes,
    DnsConfiguration Dns,
    string[] EffectiveDns,
    DateTimeOffset CapturedAt)
{
    /// <summary>
    /// OrderBy is stable, so routes with equal metrics keep their array order; for metrics 25 and
    /// 10, the 10 route wins, and an empty Routes gives null.
    /// </summary>
    public RouteEntry? PreferredRoute =>
        Routes.OrderBy(x => x.Metric).FirstOrDefault();

    /// <summary>
    /// Null whenever Routes is empty.
    /// </summary>
    public string? Gateway => PreferredRoute?.Gateway;
}

public sealed record ProbeResult(
    string Name,
    bool Success,
    long ElapsedMs,
    string Detail);
