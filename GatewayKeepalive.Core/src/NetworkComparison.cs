/*
 * Decides whether two network snapshots describe the same adapter and configuration, and whether a
 * current snapshot fits the before or intended side of a recorded switch. Adapter identity needs a
 * matching Id, Index and non-blank fingerprint. Routes compare by LUID, index and gateway plus
 * metric, protocol and flags. DNS compares the automatic flag and both server lists in order,
 * ignoring case.
 */
namespace GatewayKeepalive.Core;

public static class NetworkComparison
{
    /// <summary>
    /// Two snapshots with blank fingerprints never count as the same network.
    /// </summary>
    public static bool SameNetwork(NetworkSnapshot left, NetworkSnapshot right) =>
        left.Adapter.Id == right.Adapter.Id &&
        left.Adapter.Index == right.Adapter.Index &&
        !string.IsNullOrWhiteSpace(left.Adapter.NetworkFingerprint) &&
        left.Adapter.NetworkFingerprint == right.Adapter.NetworkFingerprint;

    public static bool SameDns(DnsConfiguration a, DnsConfiguration b) =>
        a.Automatic == b.Automatic &&
        a.Servers.SequenceEqual(b.Servers, StringComparer.OrdinalIgnoreCase) &&
        a.ProfileServers.SequenceEqual(b.ProfileServers, StringComparer.OrdinalIgnoreCase);

    private static string Key(RouteEntry r) => $"{r.InterfaceLuid}/{r.InterfaceIndex}/{r.Gateway}";
    private static bool SameRoute(RouteEntry a, RouteEntry b) =>
        Key(a) == Key(b) && a.Metric == b.Metric && a.Protocol == b.Protocol &&
        a.Publish == b.Publish && a.Immortal == b.Immortal;

    /// <summary>
    /// Membership test: order is ignored, and each route in a needs some equal route in b.
    /// </summary>
    public static bool SameRoutes(RouteEntry[] a, RouteEntry[] b) =>
        a.Length == b.Length && a.All(x => b.Any(y => SameRoute(x, y)));

    public static bool SameConfiguration(NetworkSnapshot a, NetworkSnapshot b) =>
        SameNetwork(a, b) && SameRoutes(a.Routes, b.Routes) && SameDns(a.Dns, b.Dns);

    public static bool BelongsToTransaction(SwitchJournal journal, NetworkSnapshot current)
    {
        if (!SameNetwork(journal.Before, current))
        {
            return false;
        }

        // DNS may match either side of the transaction; route mismatches remain strict.
        if (!SameDns(current.Dns, journal.Before.Dns) &&
            !SameDns(current.Dns, journal.Intended.Dns))
        {
            return false;
        }

        // Reject any current route that is not part of either transaction side.
        if (current.Routes.Any(r => !journal.Before.Routes.Concat(journal.Intended.Routes).Any(x => SameRoute(x, r))))
        {
            return false;
        }

        // Every before-side route whose key also appears on the intended side must still exist in
        // current, compared by key only.
        return journal.Before.Routes.Where(r =>
            journal.Intended.Routes.Any(x => Key(x) == Key(r))).All(r =>
                current.Routes.Any(x => Key(x) == Key(r)));
    }
}
