/*
 * Reads and writes the IPv4 network state of Windows adapters: it lists adapters, snapshots one
 * adapter's default routes and DNS, and applies desired routes and DNS back through native IP
 * Helper and DNS calls. Describe builds each adapter record, including a SHA-256 fingerprint of
 * the network it is attached to. For the adapter named in the settings given to ConfigureIdentity,
 * that network is keyed by the gateway address plus its ARP-resolved hardware address; other
 * adapters use ids read from a COM object. Write methods need administrator rights.
 * WriteRoutesAsync captures fresh state through CaptureAsync and refuses to write if the network
 * identity has changed.
 */
namespace GatewayKeepalive.Windows;

using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using GatewayKeepalive.Core;
using Microsoft.Win32;

public sealed class WindowsNetworkBackend : INetworkBackend {
    AppSettings? _identitySettings;
    public void ConfigureIdentity(AppSettings settings) => _identitySettings = settings;

    public bool IsAdministrator {
        get { using var i = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(i).IsInRole(WindowsBuiltInRole.Administrator); }
    }

    /// <summary>
    /// Loopback and non-IPv4 adapters are dropped, and adapters that are up sort first, then by
    /// name.
    /// </summary>
    public Task<IReadOnlyList<AdapterInfo>> ListAdaptersAsync(CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var networks = GetNetworkIds();
        return Task.FromResult<IReadOnlyList<AdapterInfo>>(NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback && x.Supports(NetworkInterfaceComponent.IPv4))
            .Select(x => Describe(x, networks))
            .OrderByDescending(x => x.Up).ThenBy(x => x.Name).ToArray());
    }

    public Task<NetworkSnapshot> CaptureAsync(Guid adapterId, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();
        var ni = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(x => Guid.TryParse(x.Id, out var id) && id == adapterId)
            ?? throw new InvalidOperationException("找不到已选择的网卡。");
        // The configured adapter gets an empty id map, because Describe discards the looked-up id
        // for it and uses the gateway identity instead, so the COM lookup is skipped.
        var adapter = Describe(ni, _identitySettings is { Configured: true } s && s.AdapterId == adapterId ? new() : GetNetworkIds());
        // Keeps only IPv4 default routes (prefix length 0, family 2) on this adapter, with the
        // lowest metric first.
        var routes = NativeMethods.Routes().Where(x => x.InterfaceIndex == adapter.Index && x.PrefixLength == 0 && x.Prefix.Family == 2).Select(ToModel).OrderBy(x => x.Metric).ToArray();
        var dns = new NativeMethods.DnsSettings {
            Version = 1
        };
        // The native call fills pointer fields in dns, so FreeInterfaceDnsSettings must run in the
        // finally even if parsing throws.
        NativeMethods.Check(NativeMethods.GetInterfaceDnsSettings(adapterId, ref dns), "读取网卡 DNS");
        DnsConfiguration dnsConfiguration;
        try {
            var active = ParseServers(Marshal.PtrToStringUni(dns.NameServer));
            // An empty per-interface server list is reported as automatic DNS.
            dnsConfiguration = new(active.Length == 0, active, ParseServers(Marshal.PtrToStringUni(dns.ProfileNameServer)));
        } finally { NativeMethods.FreeInterfaceDnsSettings(ref dns); }
        // The resolver list .NET reports for the adapter is kept apart from the configured lists,
        // IPv4 only.
        var effective = ni.GetIPProperties().DnsAddresses.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(x => x.ToString()).ToArray();
        return Task.FromResult(new NetworkSnapshot(adapter, routes, dnsConfiguration, effective, DateTimeOffset.UtcNow));
    }

    public async Task WriteRoutesAsync(NetworkSnapshot desired, CancellationToken cancellationToken) {
        DemandAdministrator();
        // Re-reads live state so the checks below compare against the adapter as it is now, not as
        // it was when desired was built.
        var current = await CaptureAsync(desired.Adapter.Id, cancellationToken);
        if (!NetworkComparison.SameNetwork(current, desired)) throw new InvalidOperationException("写入前网络身份已变化。");
        if (desired.Routes.Length == 0) throw new InvalidOperationException("拒绝写入空默认路由集。");
        // Every desired route must carry the current adapter index and the LUID of the first
        // captured default route.
        if (desired.Routes.Any(r => r.InterfaceIndex != current.Adapter.Index || r.InterfaceLuid != current.Routes.FirstOrDefault()?.InterfaceLuid))
            throw new InvalidOperationException("路由身份与当前网卡不匹配。");
        // Desired routes are created or updated before surplus ones are deleted, so the adapter
        // keeps its desired default routes at each step.
        foreach (var target in desired.Routes.OrderBy(r => r.Metric)) {
            cancellationToken.ThrowIfCancellationRequested();
            // SingleOrDefault returns a zeroed row when nothing matches, and it throws if the same
            // gateway appears on two default routes.
            var existing = NativeMethods.Routes().SingleOrDefault(r =>
                r.InterfaceIndex == target.InterfaceIndex && r.PrefixLength == 0 && r.NextHop.Ip == target.Gateway);
            // A zero interface index marks the empty default row, meaning no route to this gateway
            // exists yet.
            if (existing.InterfaceIndex != 0) {
                // A route that already has the wanted metric, publish and immortal flags is left
                // untouched.
                if (existing.Metric == target.Metric && (existing.Publish != 0) == target.Publish && (existing.Immortal != 0) == target.Immortal) continue;
                existing.Metric = target.Metric; existing.Publish = (byte)(target.Publish ? 1 : 0); existing.Immortal = (byte)(target.Immortal ? 1 : 0);
                NativeMethods.Check(NativeMethods.SetIpForwardEntry2(existing), "更新默认路由");
                continue;
            }
            // The row is initialized natively first so fields not set here keep their native
            // defaults.
            NativeMethods.InitializeIpForwardEntry(out var row);
            row.InterfaceLuid = target.InterfaceLuid; row.InterfaceIndex = target.InterfaceIndex;
            row.Prefix = NativeMethods.SockaddrInet.From(IPAddress.Any); row.PrefixLength = 0;
            row.NextHop = NativeMethods.SockaddrInet.From(IPAddress.Parse(target.Gateway));
            row.Metric = target.Metric; row.Protocol = target.Protocol; row.ValidLifetime = target.ValidLifetime;
            row.PreferredLifetime = target.PreferredLifetime; row.Publish = (byte)(target.Publish ? 1 : 0);
            row.Immortal = (byte)(target.Immortal ? 1 : 0); NativeMethods.Check(NativeMethods.CreateIpForwardEntry2(row), "准备默认路由");
        }
        // Surplus routes are those in the fresh capture whose gateway is absent from the desired
        // set; Single throws if such a route has vanished since the capture.
        foreach (var surplus in current.Routes.Where(r => desired.Routes.All(t => t.Gateway != r.Gateway))) {
            cancellationToken.ThrowIfCancellationRequested();
            var old = NativeMethods.Routes().Single(r => r.InterfaceIndex == surplus.InterfaceIndex && r.PrefixLength == 0 && r.NextHop.Ip == surplus.Gateway);
            NativeMethods.Check(NativeMethods.DeleteIpForwardEntry2(old), "移除本次接管新增的路由");
        }
    }

    public Task WriteDnsAsync(Guid adapterId, DnsConfiguration desired, CancellationToken cancellationToken) {
        DemandAdministrator(); cancellationToken.ThrowIfCancellationRequested();
        // Only the per-interface name servers are written, so any desired profile servers are
        // rejected instead of being silently dropped.
        if (desired.ProfileServers.Length != 0) throw new InvalidOperationException("不支持覆盖网络配置文件 DNS。");
        var nameServer = Marshal.StringToHGlobalUni(desired.Automatic ? "" : string.Join(",", desired.Servers));
        try {
            // The flag limits the update to the name server field.
            var s = new NativeMethods.DnsSettings { Version = 1, Flags = NativeMethods.DNS_SETTING_NAMESERVER, NameServer = nameServer };
            NativeMethods.Check(NativeMethods.SetInterfaceDnsSettings(adapterId, s), "设置网卡 DNS");
            // The flush stops cached answers from the old servers being reused.
            NativeMethods.DnsFlushResolverCache();
        } finally { Marshal.FreeHGlobal(nameServer); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Passes only when the best route to destination leaves through index and, if a gateway is
    /// given, uses it as next hop; a failed lookup returns false.
    /// </summary>
    public bool ValidateRoute(IPAddress destination, int index, string? gateway) =>
        NativeMethods.GetBestRoute2(0, 0, 0, NativeMethods.SockaddrInet.From(destination), 0, out var row, out _) == 0 && row.InterfaceIndex == index && (gateway is null || row.NextHop.Ip == gateway);
    /// <summary>
    /// Diagnostic view of the route Windows would pick; a failed lookup throws through Check.
    /// </summary>
    public object DescribeBestRoute(string destination) {
        NativeMethods.Check(NativeMethods.GetBestRoute2(0, 0, 0, NativeMethods.SockaddrInet.From(IPAddress.Parse(destination)), 0, out var row, out var source), "读取有效选路");
        return new { destination, interfaceIndex = row.InterfaceIndex, nextHop = row.NextHop.Ip, prefix = row.PrefixLength, metric = row.Metric, source = source.Ip };
    }
    /// <summary>
    /// Reports marshaled sizes and Metric offsets so struct layouts can be compared against the
    /// native structures.
    /// </summary>
    public static object NativeLayout() => new {
        forward = Marshal.SizeOf<NativeMethods.ForwardRow>(), interfaceRow = Marshal.SizeOf<NativeMethods.InterfaceRow>(), dns = Marshal.SizeOf<NativeMethods.DnsSettings>(),
        forwardMetric = Marshal.OffsetOf<NativeMethods.ForwardRow>(nameof(NativeMethods.ForwardRow.Metric)).ToInt32(),
        interfaceMetric = Marshal.OffsetOf<NativeMethods.InterfaceRow>(nameof(NativeMethods.InterfaceRow.Metric)).ToInt32()
    };
    void DemandAdministrator() { if (!IsAdministrator) throw new UnauthorizedAccessException("网络写入需要管理员权限。"); }
    static RouteEntry ToModel(NativeMethods.ForwardRow r) => new(r.NextHop.Ip, r.Metric, r.InterfaceLuid, r.InterfaceIndex, r.Protocol, r.ValidLifetime, r.PreferredLifetime, r.Publish != 0, r.Immortal != 0);
    static string[] ParseServers(string? value) => (value ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries)
        .Where(x => IPAddress.TryParse(x, out var i) && i.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
    AdapterInfo Describe(NetworkInterface ni, Dictionary<Guid, string> networks) {
        var properties = ni.GetIPProperties(); var index = properties.GetIPv4Properties().Index;
        var id = Guid.Parse(ni.Id);
        var addresses = properties.UnicastAddresses.Where(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(x => new Ipv4Address(x.Address.ToString(), x.PrefixLength)).ToArray();
        NativeMethods.InitializeIpInterfaceEntry(out var iface);
        iface.Family = 2; iface.InterfaceIndex = (uint)index;
        // uint.MaxValue stands in for the metric when the interface entry cannot be read.
        var metric = NativeMethods.GetIpInterfaceEntry(ref iface) == 0 ? iface.Metric : uint.MaxValue;
        var fingerprint = "";
        networks.TryGetValue(id, out var network);
        var settings = _identitySettings;
        // Only the first local address in the gateway's subnet is used; if ARP fails, network
        // stays null and the fingerprint is empty.
        if (settings is { Configured: true } && settings.AdapterId == id) {
            // For the configured adapter the network is identified by the
            // gateway address and its link-layer address.
            network = null;
            var gateway = IPAddress.Parse(settings.DirectGateway);
            foreach (var a in addresses) {
                var address = IPAddress.Parse(a.Address);
                var subnet = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
                var target = BinaryPrimitives.ReadUInt32BigEndian(gateway.GetAddressBytes());
                // Prefix 0 is special-cased because a 32-bit shift count is taken mod 32 in C#,
                // which would give all ones; prefix 24 gives 0xFFFFFF00.
                var mask = a.PrefixLength == 0 ? 0U : uint.MaxValue << (32 - a.PrefixLength);
                if ((subnet & mask) != (target & mask)) continue;
                var mac = new byte[8]; var length = (uint)mac.Length;
                // BitConverter keeps the bytes in network order in memory, which is the layout the
                // native call receives.
                if (NativeMethods.SendARP(BitConverter.ToUInt32(gateway.GetAddressBytes()), BitConverter.ToUInt32(address.GetAddressBytes()), mac, ref length) == 0 && length is > 0 and <= 8)
                    network = settings.DirectGateway + ":" + Convert.ToHexString(mac.AsSpan(0, (int)length));
                break;
            }
        }
        if (network is not null) {
            // Fingerprint the network prefix, not the host part of the local address.
            var prefixes = addresses.Select(x => {
                var bytes = IPAddress.Parse(x.Address).GetAddressBytes();
                for (var i = x.PrefixLength; i < 32; i++) bytes[i / 8] &= (byte)~(1 << (7 - i % 8));
                return new IPAddress(bytes) + "/" + x.PrefixLength;
            }).Distinct().Order().ToArray();
            // The hash covers adapter id, network key and the sorted, de-duplicated prefixes; with
            // no network key the fingerprint stays empty.
            fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{id}|{network}|{string.Join(';', prefixes)}")));
        }
        return new(id, index, ni.Name, ni.OperationalStatus == OperationalStatus.Up, addresses, metric, fingerprint);
    }
    /// <summary>
    /// Maps adapter GUIDs to network ids in "D" format; on the listed COM, binding, cast or
    /// argument errors the entries gathered so far are returned.
    /// </summary>
    static Dictionary<Guid, string> GetNetworkIds() {
        var result = new Dictionary<Guid, string>();
        object? manager = null;
        try {
            var type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)!;
            manager = Activator.CreateInstance(type);
            dynamic dm = manager!;
            foreach (dynamic connection in dm.GetNetworkConnections()) {
                object? n = null;
                try {
                    var c = (INetworkConnection)connection; var adapter = c.GetAdapterId();
                    n = c.GetNetwork(); var network = ((INetwork)n).GetNetworkId(); result[adapter] = network.ToString("D");
                } finally {
                    // Each connection and network object is released per iteration, and the
                    // manager in the outer finally, so the COM references are freed even when a
                    // cast fails.
                    if (n is not null && Marshal.IsComObject(n)) Marshal.ReleaseComObject(n);
                    if (Marshal.IsComObject(connection)) Marshal.ReleaseComObject(connection);
                }
            }
        } catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException or ArgumentException) {
        } finally { if (manager is not null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager); }
        return result;
    }
}
