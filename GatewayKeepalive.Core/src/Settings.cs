/*
 * Holds the gateway-keepalive settings as an immutable record with defaults, and checks them in
 * Validate. Validate throws an ArgumentException on the first rule that fails, carrying a
 * user-facing message. It uses the Ipv4 and Host helpers for address and probe-target checks.
 * Ipv4Address pairs an address string with a prefix length.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
namespace GatewayKeepalive.Core;
public sealed record AppSettings
{
    public int SchemaVersion { get; init; } = 1;
    public bool Configured { get; init; }
    public Guid AdapterId { get; init; }
    public string DirectGateway { get; init; } = "192.168.6.1";
    public string ProxyGateway { get; init; } = "192.168.6.2";
    public string ProxyDns { get; init; } = "192.168.6.2";
    public bool PreserveOriginalDirectDns { get; init; } = true;
    public bool DirectDnsAutomatic { get; init; } = true;
    public string[] DirectDnsServers { get; init; } = [];
    public bool UseSocks { get; init; } = true;
    public int SocksPort { get; init; } = 1070;
    public string[] TestHosts { get; init; } = ["www.google.com"];
    public int RequiredHealthyTargets { get; init; } = 1;
    public string[] DirectTestHosts { get; init; } = ["www.baidu.com", "www.microsoft.com"];
    public int RequiredDirectHealthyTargets { get; init; } = 1;
    public int IntervalSeconds { get; init; } = 5;
    public int SuccessThreshold { get; init; } = 3;
    public int FailureThreshold { get; init; } = 3;
    public int RecoveryCooldownSeconds { get; init; } = 30;
    public int FailureCooldownSeconds { get; init; } = 5;
    public int ProbeTimeoutMs { get; init; } = 2500;
    public int RoundTimeoutMs { get; init; } = 4000;
    public ControlPolicy Policy { get; init; } = ControlPolicy.Paused;
    public bool RestoreOnExit { get; init; } = true;
    public bool Notifications { get; init; } = true;
    /// <summary>
    /// Rules are checked in a fixed order, so only the first failing one is reported. Passing false
    /// skips the Configured requirement but still enforces everything else.
    /// </summary>
    public void Validate(bool requireConfigured = true)
    {
        if (SchemaVersion != 1) throw new ArgumentException("配置版本不受支持。");
        // With requireConfigured false and Configured false, an empty AdapterId passes. Once
        // Configured is true, an empty AdapterId always fails, whatever the argument.
        if ((requireConfigured && !Configured) || ((requireConfigured || Configured) && AdapterId == Guid.Empty)) throw new ArgumentException("请先选择网卡并保存配置。");
        if (!Ipv4(DirectGateway) || !Ipv4(ProxyGateway) || !Ipv4(ProxyDns)) throw new ArgumentException("网关和旁路由 DNS 必须是有效 IPv4 地址。");
        if (DirectGateway == ProxyGateway) throw new ArgumentException("主路由与旁路由不能相同。");
        if (!DirectDnsAutomatic && (DirectDnsServers.Length == 0 || DirectDnsServers.Any(x => !Ipv4(x)))) throw new ArgumentException("请填写有效的直连 DNS 地址。");
        if (SocksPort is < 1 or > 65535) throw new ArgumentException("SOCKS5 端口范围为 1～65535。");
        if (TestHosts.Length is < 1 or > 5 || TestHosts.Any(x => !Host(x))) throw new ArgumentException("探测目标需为 1～5 个主机名或 IPv4 地址，不包含协议和路径。");
        // The length check on the line before caps TestHosts at five, so this count ends up
        // between 1 and 5.
        if (RequiredHealthyTargets < 1 || RequiredHealthyTargets > TestHosts.Length) throw new ArgumentException("成功目标数超出探测目标数量。");
        if (DirectTestHosts.Length is < 1 or > 5 || DirectTestHosts.Any(x => !Host(x))) throw new ArgumentException("直连探测目标需为 1～5 个主机名或 IPv4 地址。");
        if (RequiredDirectHealthyTargets < 1 || RequiredDirectHealthyTargets > DirectTestHosts.Length) throw new ArgumentException("直连成功目标数超出探测目标数量。");
        if (IntervalSeconds is < 1 or > 3600 || SuccessThreshold is < 1 or > 100 || FailureThreshold is < 1 or > 100) throw new ArgumentException("检测间隔或连续阈值超出范围。");
        if (RecoveryCooldownSeconds is < 0 or > 3600 || FailureCooldownSeconds is < 0 or > 3600) throw new ArgumentException("冷却时间范围为 0～3600 秒。");
        // For example, ProbeTimeoutMs 2500 with RoundTimeoutMs 4000 passes. RoundTimeoutMs 2000
        // fails because the round budget would be below a single probe's timeout.
        if (ProbeTimeoutMs is < 100 or > 30000 || RoundTimeoutMs < ProbeTimeoutMs || RoundTimeoutMs > 60000) throw new ArgumentException("探针超时需为 100～30000 毫秒，整轮预算不能小于探针超时且不得超过 60000 毫秒。");
        if (!Enum.IsDefined(Policy)) throw new ArgumentException("控制模式无效。");
    }
    internal static bool Ipv4(string s) => IPAddress.TryParse(s, out var a) && a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any) && !a.Equals(IPAddress.Broadcast) && !IPAddress.IsLoopback(a) && a.GetAddressBytes()[0] < 224;
    /// <summary>
    /// A literal IP must be IPv4, so "::1" is rejected. Unlike Ipv4, any IPv4 literal passes here,
    /// including loopback. Anything else must be a name that Uri.CheckHostName classifies as DNS.
    /// </summary>
    internal static bool Host(string s) => !string.IsNullOrWhiteSpace(s) && s.Length <= 253 && !s.Contains('/') && (!IPAddress.TryParse(s, out var a) ? Uri.CheckHostName(s) == UriHostNameType.Dns : a.AddressFamily == AddressFamily.InterNetwork);
}
public sealed record Ipv4Address(string Address, int PrefixLength);
