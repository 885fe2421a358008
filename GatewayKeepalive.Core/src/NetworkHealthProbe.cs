/*
 * Runs health checks against the configured side gateway (TCP, DNS and, when enabled, SOCKS5) and
 * against the adapter's current default route, all at once, and folds them into a HealthReport.
 * CheckAsync creates one round token with a deadline. Each check goes through RunAsync, which
 * turns its outcome into a ProbeResult. Per-target work fans out through CountAsync, and every
 * single connect or query is capped by Bounded. Route checks go through the injected delegate,
 * which receives the target, the adapter index and either an expected gateway or null. The
 * outbound check is added last because the report reads its result from the final slot.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace GatewayKeepalive.Core;

/// <summary>
/// Health checks of the side router and of the adapter's current exit. Every socket leaves from the
/// adapter's own IPv4 address; each probe is bounded by ProbeTimeoutMs and a round by RoundTimeoutMs.
/// </summary>
public sealed class NetworkHealthProbe(Func<IPAddress, int, string?, bool> validateRoute) : IHealthProbe
{
    /// <summary>
    /// Used both as the SOCKS5 CONNECT target port and as the port the outbound check connects to.
    /// </summary>
    private const int HttpsPort = 443;
    /// <summary>
    /// Shared by CheckAsync and VerifyInternetAsync, so both report the outbound check under the
    /// same name.
    /// </summary>
    private const string OutboundCheck = "当前出口";

    public async Task<HealthReport> CheckAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        // Links to the caller's token, so cancelling the caller or reaching RoundTimeoutMs ends
        // every check that is still running.
        using var round = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        round.CancelAfter(settings.RoundTimeoutMs);
        // The source address is the adapter address on the proxy gateway's subnet, else the
        // adapter's first address, else null, which leaves sockets unbound.
        var source = SourceAddress(snapshot, settings.ProxyGateway);
        var checks = new List<Task<ProbeResult>>
        {
            RunAsync("旁路由 TCP", ct => ProxyTcpAsync(settings, snapshot, source, ct), settings, round.Token, cancellationToken),
            RunAsync("旁路由 DNS", ct => ProxyDnsAsync(settings, source, ct), settings, round.Token, cancellationToken),
        };
        if (settings.UseSocks)
            checks.Add(RunAsync("旁路由 SOCKS5", ct => SocksAsync(settings, source, ct), settings, round.Token, cancellationToken));
        checks.Add(RunAsync(OutboundCheck, ct => OutboundAsync(settings, snapshot, ct), settings, round.Token, cancellationToken));
        var results = await Task.WhenAll(checks).ConfigureAwait(false);
        // For example, with SOCKS on there are four results: the proxy is healthy only if TCP, DNS
        // and SOCKS5 all passed, and internet reachability is the fourth result alone.
        return new HealthReport(results, results.Take(results.Length - 1).All(x => x.Success), results[^1].Success, DateTimeOffset.Now);
    }

    /// <summary>
    /// Passes the caller's token as both round and caller, so there is no round deadline here, and
    /// a caller cancellation propagates instead of becoming a failed result.
    /// </summary>
    public async Task<bool> VerifyInternetAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken cancellationToken) =>
        (await RunAsync(OutboundCheck, ct => OutboundAsync(settings, snapshot, ct), settings, cancellationToken, cancellationToken).ConfigureAwait(false)).Success;

    /// <summary>
    /// Cancellation of the round while the caller's token is still live becomes a failed result
    /// naming the round timeout. Caller cancellation propagates. Any other exception's message
    /// becomes the detail. Elapsed time is recorded in every case that returns.
    /// </summary>
    private static async Task<ProbeResult> RunAsync(string name, Func<CancellationToken, Task<string>> check, AppSettings settings,
        CancellationToken round, CancellationToken caller)
    {
        var watch = Stopwatch.StartNew();
        string detail;
        var success = false;
        try
        {
            detail = await check(round).ConfigureAwait(false);
            success = true;
        }
        catch (OperationCanceledException) when (!caller.IsCancellationRequested)
        {
            detail = $"整轮检测超时（{settings.RoundTimeoutMs} ms）";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            detail = exception.Message;
        }
        return new ProbeResult(name, success, watch.ElapsedMilliseconds, detail);
    }

    private async Task<string> ProxyTcpAsync(AppSettings settings, NetworkSnapshot snapshot, IPAddress? source, CancellationToken ct)
    {
        var gateway = IPAddress.Parse(settings.ProxyGateway);
        // Passes null as the expected gateway, unlike OutboundAsync, which requires the route to
        // use the current gateway.
        if (!validateRoute(gateway, snapshot.Adapter.Index, null))
            throw new InvalidOperationException("到旁路由的路由不经过所选网卡");
        // Connects to the SOCKS port when SOCKS is in use, otherwise to the standard DNS port, so
        // the probe reaches a service the other checks rely on.
        var port = settings.UseSocks ? settings.SocksPort : DnsProbe.DefaultPort;
        // Only a completed connect matters; the client is closed right away.
        using var client = await ConnectAsync(gateway, port, source, settings, ct).ConfigureAwait(false);
        return $"已连接 {gateway}:{port}";
    }

    private static Task<string> ProxyDnsAsync(AppSettings settings, IPAddress? source, CancellationToken ct) =>
        CountAsync(settings.TestHosts, settings.RequiredHealthyTargets, "个目标已解析", async host =>
        {
            // IPv4 literals count as resolved without sending any query. A ProxyDns value that
            // cannot be parsed fails each named target separately instead of the whole check.
            if (!IsAddress(host, out _))
                await Bounded(settings, ct, t => DnsProbe.QueryAAsync(IPAddress.Parse(settings.ProxyDns), host, source, t)).ConfigureAwait(false);
        });

    private static Task<string> SocksAsync(AppSettings settings, IPAddress? source, CancellationToken ct) =>
        CountAsync(settings.TestHosts, settings.RequiredHealthyTargets, "个目标可经 SOCKS5 连接", async host =>
        {
            // Each target gets its own connection to the SOCKS port. The connect and the SOCKS5
            // handshake are bounded separately, so one target can take up to twice ProbeTimeoutMs.
            using var client = await ConnectAsync(IPAddress.Parse(settings.ProxyGateway), settings.SocksPort, source, settings, ct).ConfigureAwait(false);
            await Bounded(settings, ct, async t =>
            {
                // A stream read does not observe the token on .NET Framework; closing the socket ends it.
                using var abort = t.Register(client.Dispose);
                await Socks5Probe.ConnectAsync(client.GetStream(), host, HttpsPort, t).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
        });

    private Task<string> OutboundAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken ct)
    {
        // A missing default route throws here, and RunAsync reports the check as failed with this
        // message.
        var gateway = snapshot.Gateway ?? throw new InvalidOperationException("没有 IPv4 默认路由");
        // A string comparison with ProxyGateway chooses between the proxy target list and
        // threshold and the direct ones.
        var onProxy = gateway == settings.ProxyGateway;
        // Effective DNS servers come first, then configured ones. When both are empty, only host
        // names fail; IPv4 literals are still tested.
        var dns = snapshot.EffectiveDns.Concat(snapshot.Dns.Servers).FirstOrDefault();
        var source = SourceAddress(snapshot, gateway);
        return CountAsync(onProxy ? settings.TestHosts : settings.DirectTestHosts,
            onProxy ? settings.RequiredHealthyTargets : settings.RequiredDirectHealthyTargets, "个目标可达", async host =>
            {
                if (!IsAddress(host, out var ip))
                {
                    if (dns is null) throw new InvalidOperationException("没有可用的 DNS 服务器");
                    // Only the first A record is connected to.
                    ip = (await Bounded(settings, ct, t => DnsProbe.QueryAAsync(IPAddress.Parse(dns), host, source, t)).ConfigureAwait(false))[0];
                }
                if (!validateRoute(ip, snapshot.Adapter.Index, gateway))
                    throw new InvalidOperationException($"{host} 的路由不经过 {gateway}");
                using var client = await ConnectAsync(ip, HttpsPort, source, settings, ct).ConfigureAwait(false);
            });
    }

    /// <summary>Runs the check for every target at once; succeeds when at least <paramref name="required"/> succeed.</summary>
    private static async Task<string> CountAsync(string[] targets, int required, string what, Func<string, Task> check)
    {
        // Every target runs concurrently and yields either null or a host-prefixed error. A
        // cancellation is not caught, so it ends the whole count.
        var failures = await Task.WhenAll(targets.Select(async host =>
        {
            try
            {
                await check(host).ConfigureAwait(false);
                return null;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return $"{host}：{exception.Message}";
            }
        })).ConfigureAwait(false);
        var passed = failures.Count(x => x is null);
        var summary = $"{passed}/{targets.Length} {what}";
        // Example: with 3 targets and 2 required, one failure returns "2/3 …". Two failures throw
        // an IOException carrying the summary and the first failure.
        return passed >= required ? summary : throw new IOException(summary + "；" + failures.First(x => x is not null));
    }

    private static async Task<TcpClient> ConnectAsync(IPAddress address, int port, IPAddress? source, AppSettings settings, CancellationToken ct)
    {
        // IPv4 only, to match the IPv4 source and target addresses.
        var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            // Binding to port 0 lets the OS choose an ephemeral port on the chosen source address
            // before connecting.
            if (source is not null) client.Client.Bind(new IPEndPoint(source, 0));
            await Bounded(settings, ct, async t =>
            {
                await client.ConnectAsync(address, port, t).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
            // On success the caller owns the client; on any failure it is disposed here before the
            // exception is rethrown.
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Bounds one probe by ProbeTimeoutMs; its expiry becomes a TimeoutException, the round's or caller's cancellation stays a cancellation.</summary>
    private static async Task<T> Bounded<T>(AppSettings settings, CancellationToken ct, Func<CancellationToken, Task<T>> probe)
    {
        // Linked to the outer token, so cancelling the round also cancels the single probe.
        using var single = CancellationTokenSource.CreateLinkedTokenSource(ct);
        single.CancelAfter(settings.ProbeTimeoutMs);
        try
        {
            return await probe(single.Token).ConfigureAwait(false);
        }
        catch (Exception) when (single.IsCancellationRequested)
        {
            // Any exception raised after the token fired counts, including socket errors caused by
            // disposing the client. It becomes a cancellation when the outer token fired, and a
            // timeout otherwise.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"超时（{settings.ProbeTimeoutMs} ms）");
        }
    }

    /// <summary>
    /// IPv6 literals do not count as addresses, so they take the DNS path.
    /// </summary>
    private static bool IsAddress(string host, out IPAddress address) =>
        IPAddress.TryParse(host, out address!) && address.AddressFamily == AddressFamily.InterNetwork;

    private static IPAddress? SourceAddress(NetworkSnapshot snapshot, string gateway)
    {
        var addresses = snapshot.Adapter.Addresses;
        var local = addresses.FirstOrDefault(x => SwitchService.IsSameSubnet(x, gateway)) ?? addresses.FirstOrDefault();
        return local is null ? null : IPAddress.Parse(local.Address);
    }
}
