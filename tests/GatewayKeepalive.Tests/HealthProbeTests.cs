/*
 * Runs the real NetworkHealthProbe against loopback servers bound to distinct 127.0.0.x addresses,
 * one set per test so the tests do not share ports. Settings turn on SOCKS at port 1081 and use
 * "a.example" as the proxy-path host, resolved by the loopback DNS server. Snapshots fix the
 * current route gateway, which decides whether the exit check uses TestHosts or DirectTestHosts.
 * The tests cover the check names and order, DNS and SOCKS failures, routes that leave the
 * interface, timeouts, cancellation, and the report the controller publishes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GatewayKeepalive.Core;
using Xunit;

namespace GatewayKeepalive.Tests;

public sealed class HealthProbeTests : IDisposable
{
    private readonly LoopbackServers _servers = new();
    /// <summary>
    /// The route check given to the probe accepts an address only if it is loopback and on
    /// interface index 7, the index every snapshot here uses; the gateway argument is ignored.
    /// </summary>
    private readonly NetworkHealthProbe _probe = new((ip, index, gateway) => IPAddress.IsLoopback(ip) && index == 7);

    public void Dispose() => _servers.Dispose();

    private static AppSettings Settings(string proxy) => Setup.Settings() with
    {
        ProxyGateway = proxy, ProxyDns = proxy, UseSocks = true, SocksPort = 1081,
        TestHosts = ["a.example"], DirectTestHosts = ["127.0.0.254"], ProbeTimeoutMs = 400, RoundTimeoutMs = 1200,
    };

    private static NetworkSnapshot Snapshot(string gateway, string dns) => new(
        new AdapterInfo(MemoryBackend.AdapterId, 7, "以太网", true, [new Ipv4Address("127.0.0.1", 8)], 25, "net-A"),
        [new RouteEntry(gateway, 25, 9, 7)], new DnsConfiguration(false, [dns], []), [], DateTimeOffset.Now);

    private void Proxy(string address, byte socksReply = 0)
    {
        _servers.Dns(address, 53, new() { ["a.example"] = "127.0.0.3" });
        _servers.Socks(address, 1081, reply: socksReply);
    }

    [Fact]
    public async Task All_checks_pass_on_the_proxy_path_through_its_test_hosts()
    {
        Proxy("127.0.0.41");
        _servers.Tcp("127.0.0.3", 443);

        var report = await _probe.CheckAsync(Settings("127.0.0.41"), Snapshot("127.0.0.41", "127.0.0.41"));

        // With UseSocks on there are four checks in a fixed order, so later tests can index
        // Checks[1] for DNS, Checks[2] for SOCKS and Checks[3] for the exit.
        Assert.Equal(["旁路由 TCP", "旁路由 DNS", "旁路由 SOCKS5", "当前出口"], report.Checks.Select(x => x.Name));
        Assert.All(report.Checks, x => Assert.True(x.Success, x.Detail));
        Assert.True(report.ProxyHealthy && report.InternetHealthy);
        Assert.Equal("1/1 个目标可达", report.Checks[3].Detail);
    }

    [Fact]
    public async Task Failing_proxy_dns_spoils_only_the_proxy_while_the_direct_exit_uses_its_own_hosts()
    {
        // An empty table makes the DNS server answer NXDOMAIN for "a.example".
        _servers.Dns("127.0.0.51", 53, []);
        _servers.Socks("127.0.0.51", 1081);
        _servers.Tcp("127.0.0.52", 443);
        var settings = Settings("127.0.0.51") with { DirectTestHosts = ["127.0.0.52"] };

        var report = await _probe.CheckAsync(settings, Snapshot("127.0.0.50", "127.0.0.51"));

        Assert.False(report.Checks[1].Success);
        Assert.Contains("a.example", report.Checks[1].Detail);
        Assert.False(report.ProxyHealthy);
        Assert.True(report.InternetHealthy);
    }

    [Fact]
    public async Task A_refusing_socks_server_or_a_foreign_route_fails_its_check()
    {
        Proxy("127.0.0.61", socksReply: 5);
        var settings = Settings("127.0.0.61") with { TestHosts = ["10.1.1.1"] };

        var report = await _probe.CheckAsync(settings, Snapshot("127.0.0.61", "127.0.0.61"));

        Assert.False(report.Checks[2].Success);
        Assert.Contains("REP=0x05", report.Checks[2].Detail);
        Assert.False(report.ProxyHealthy);
        Assert.False(report.InternetHealthy);
        Assert.Contains("10.1.1.1 的路由不经过", report.Checks[3].Detail);
    }

    [Fact]
    public async Task A_silent_server_fails_by_timeout_within_the_budget_and_caller_cancellation_propagates()
    {
        // A UDP socket that binds port 53 but never reads makes every DNS query wait until the
        // timeout.
        using var silent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.71"), 53));
        // This listener accepts on the SOCKS port but never speaks, holding each connection open
        // for 3 s, so the SOCKS handshake also times out.
        _servers.Tcp("127.0.0.71", 1081);
        var watch = Stopwatch.StartNew();

        var report = await _probe.CheckAsync(Settings("127.0.0.71"), Snapshot("127.0.0.71", "127.0.0.71"));

        // With ProbeTimeoutMs 400 and RoundTimeoutMs 1200 the round must end after the probe
        // timeout but well before the silent listener lets go.
        Assert.InRange(watch.ElapsedMilliseconds, 300, 2000);
        Assert.Contains("超时", report.Checks[1].Detail);
        Assert.False(report.Checks[1].Success);
        Assert.False(report.Checks[2].Success);
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // A token cancelled beforehand must surface as an exception, not as a report of failed
        // checks.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _probe.CheckAsync(Settings("127.0.0.71"), Snapshot("127.0.0.71", "127.0.0.71"), cancelled.Token));
    }

    [Fact]
    public async Task VerifyInternet_reflects_the_exit_check()
    {
        _servers.Tcp("127.0.0.83", 443);
        var settings = Settings("127.0.0.81") with { TestHosts = ["127.0.0.83"] };
        var snapshot = Snapshot("127.0.0.81", "127.0.0.81");

        Assert.True(await _probe.VerifyInternetAsync(settings, snapshot, CancellationToken.None));
        // Without routes the exit cannot be traced to the interface, so verification fails even
        // though the host listens.
        Assert.False(await _probe.VerifyInternetAsync(settings, snapshot with { Routes = [] }, CancellationToken.None));
        Assert.False(await _probe.VerifyInternetAsync(settings with { TestHosts = ["127.0.0.82"] }, snapshot, CancellationToken.None));
    }

    [Fact]
    public async Task The_controller_publishes_the_probe_report_with_the_panel_names()
    {
        using var dir = new TempDir();
        var net = new MemoryBackend();
        _servers.Tcp("127.0.0.22", 443);
        // The controller uses the real probe but the in-memory backend, whose adapter also has
        // index 7, so the route predicate accepts loopback hosts.
        var controller = new GatewayController(net, _probe, new JsonStore(dir.Path), _ => { });

        await controller.SaveSettingsAsync(Setup.Settings(ControlPolicy.Auto));
        await controller.RefreshAsync();

        var health = controller.Status.Health!;
        Assert.Equal(["旁路由 TCP", "旁路由 DNS", "当前出口"], health.Checks.Select(x => x.Name));
        Assert.True(health.InternetHealthy);
        Assert.False(health.ProxyHealthy);
        Assert.Equal("主路由直连正常，旁路由暂不可用", controller.Status.Message);
    }
}
