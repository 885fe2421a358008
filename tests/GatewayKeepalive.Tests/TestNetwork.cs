/*
 * Provides the test doubles and fixtures shared by the test classes: an in-memory network backend,
 * a probe whose results are set by fields, a temporary directory, baseline settings, and loopback
 * TCP, DNS and SOCKS5 servers. MemoryBackend keeps routes and DNS in public fields, so each write
 * changes what the next capture returns, and WritesAllowed can make writes fail after a set count.
 * LoopbackServers starts background loops for each server and owns every listener and socket;
 * Dispose cancels the loops and closes them. Answer is public and static so DNS parsing can be
 * tested without a server.
 */
using System.Net;
using System.Net.Sockets;
using GatewayKeepalive.Core;

namespace GatewayKeepalive.Tests;

/// <summary>An adapter's routes and DNS kept in memory; writes change what the next capture returns.</summary>
internal sealed class MemoryBackend : INetworkBackend
{
    public static readonly Guid AdapterId = new("5a1c0e6e-1d2b-4c7a-9f00-000000000007");
    /// <summary>
    /// Index 7 and the "net-A" fingerprint are what the health-probe tests and the network-change
    /// test rely on.
    /// </summary>
    public AdapterInfo Adapter = new(AdapterId, 7, "以太网", true, [new Ipv4Address("127.0.0.1", 1)], 25, "net-A");
    public RouteEntry[] Routes = [new RouteEntry("10.9.0.1", 25, 0x1234, 7)];
    public DnsConfiguration Dns = DnsConfiguration.Auto;
    /// <summary>
    /// CaptureAsync reports this list only while DNS is automatic; with manual DNS it reports the
    /// configured servers.
    /// </summary>
    public string[] DhcpDns = ["127.0.0.1"];
    /// <summary>
    /// Counts down on each write; the write that finds it at zero or below throws IOException.
    /// </summary>
    public int WritesAllowed = int.MaxValue;

    public bool IsAdministrator => true;
    public void ConfigureIdentity(AppSettings settings) { }
    public Task<IReadOnlyList<AdapterInfo>> ListAdaptersAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<AdapterInfo>>([Adapter]);

    public Task<NetworkSnapshot> CaptureAsync(Guid adapterId, CancellationToken cancellationToken) =>
        adapterId == Adapter.Id
            ? Task.FromResult(new NetworkSnapshot(Adapter, Routes, Dns, Dns.Automatic ? DhcpDns : Dns.Servers, DateTimeOffset.UtcNow))
            : throw new InvalidOperationException("找不到已选择的网卡。");

    public Task WriteRoutesAsync(NetworkSnapshot desired, CancellationToken cancellationToken)
    {
        Allow();
        // Only the routes are taken from the desired snapshot; Adapter and Dns are left as they
        // were.
        Routes = desired.Routes;
        return Task.CompletedTask;
    }

    public Task WriteDnsAsync(Guid adapterId, DnsConfiguration desired, CancellationToken cancellationToken)
    {
        Allow();
        Dns = desired;
        return Task.CompletedTask;
    }

    private void Allow()
    {
        // Post-decrement: with WritesAllowed 2, the first two writes pass (2, then 1) and the
        // third throws at 0.
        if (WritesAllowed-- <= 0) throw new IOException("写入被拒绝");
    }
}

/// <summary>
/// Returns fixed results that tests change through its public fields; the report holds one check
/// under the exit-check name, and VerifyInternetAsync returns Verify regardless of the settings.
/// </summary>
internal sealed class ScriptedProbe : IHealthProbe
{
    public bool Proxy = true, Internet = true, Verify = true;

    public Task<HealthReport> CheckAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken cancellationToken) =>
        Task.FromResult(new HealthReport([new ProbeResult("当前出口", Internet, 1, "")], Proxy, Internet, DateTimeOffset.Now));

    public Task<bool> VerifyInternetAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken cancellationToken) =>
        Task.FromResult(Verify);
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// A unique name under the temp folder; the directory itself is not created here.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gk-" + Guid.NewGuid().ToString("N"));
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose()
    {
        // Deletes recursively, and only if something created the directory.
        if (Directory.Exists(Path)) Directory.Delete(Path, true);
    }
}

internal static class Setup
{
    /// <summary>
    /// Defaults to Paused so saving takes over the adapter without an automatic switch; zero
    /// cooldowns and thresholds of 2 keep the controller tests to two refreshes per switch.
    /// </summary>
    public static AppSettings Settings(ControlPolicy policy = ControlPolicy.Paused) => new()
    {
        Configured = true,
        AdapterId = MemoryBackend.AdapterId,
        DirectGateway = "10.9.0.1",
        ProxyGateway = "10.9.0.2",
        ProxyDns = "10.9.0.2",
        UseSocks = false,
        TestHosts = ["127.0.0.21"],
        DirectTestHosts = ["127.0.0.22"],
        SuccessThreshold = 2,
        FailureThreshold = 2,
        RecoveryCooldownSeconds = 0,
        FailureCooldownSeconds = 0,
        Policy = policy,
    };
}

/// <summary>Loopback servers for the probes: TCP accept, a DNS responder that answers from a table, a SOCKS5 server.</summary>
internal sealed class LoopbackServers : IDisposable
{
    /// <summary>
    /// Cancelled in Dispose so that each accept or receive loop stops after its current iteration.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly List<IDisposable> _owned = [];

    public TcpListener Tcp(string address, int port, Func<NetworkStream, Task>? serve = null)
    {
        var listener = new TcpListener(IPAddress.Parse(address), port);
        listener.Start();
        // Wraps listener.Stop so it can be kept in the same list as the UDP clients; stopping
        // makes the pending accept throw, which ends the loop.
        _owned.Add(new Stopper(listener.Stop));
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        // Without a serve callback the connection is held open silently for 3 s or
                        // until stop, which is how a server that accepts but never answers is
                        // simulated; handler exceptions are swallowed so one bad client does not
                        // end the server.
                        try { if (serve is not null) await serve(client.GetStream()); else await Task.Delay(3000, _stop.Token); }
                        catch (Exception) { }
                    }
                });
            }
        });
        return listener;
    }

    /// <summary>Answers A queries for the names in <paramref name="table"/>, NXDOMAIN for others; UDP answers can be truncated to force TCP.</summary>
    public void Dns(string address, int port, Dictionary<string, string> table, bool truncateUdp = false, ushort idDelta = 0)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
        _owned.Add(udp);
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult request;
                try { request = await udp.ReceiveAsync(); }
                catch (Exception) { return; }
                // The UDP reply can be truncated and carries the id offset, while the TCP path
                // below answers in full with the true id.
                var answer = Answer(request.Buffer, table, truncateUdp, idDelta);
                await udp.SendAsync(answer, answer.Length, request.RemoteEndPoint);
            }
        });
        if (truncateUdp)
            Tcp(address, port, async stream =>
            {
                var prefix = new byte[2];
                await stream.ReadAsync(prefix, 0, 2);
                // DNS over TCP prefixes each message with a two-byte big-endian length: bytes
                // 0x00, 0x1D give a 29-byte query.
                var query = new byte[prefix[0] << 8 | prefix[1]];
                for (var read = 0; read < query.Length;) read += await stream.ReadAsync(query, read, query.Length - read);
                var answer = Answer(query, table, false, 0);
                await stream.WriteAsync([(byte)(answer.Length >> 8), (byte)answer.Length, .. answer], 0, answer.Length + 2);
            });
    }

    public static byte[] Answer(byte[] query, Dictionary<string, string> table, bool truncate, ushort idDelta)
    {
        // Questions start after the 12-byte header; the loop walks the length-prefixed labels
        // until the zero byte, leaving end on it.
        var end = 12;
        var labels = new List<string>();
        while (query[end] != 0)
        {
            labels.Add(System.Text.Encoding.ASCII.GetString(query, end + 1, query[end]));
            end += query[end] + 1;
        }
        // The question is the name up to its zero byte plus 4 bytes of type and class: for
        // "a.example", end is 22 and 22 + 5 - 12 = 15 bytes.
        var question = query.Skip(12).Take(end + 5 - 12).ToArray();
        // The lookup uses the dictionary's own comparer, so a name in a different case is not
        // found and gets NXDOMAIN.
        var found = table.TryGetValue(string.Join(".", labels), out var ip);
        // The cast wraps, so 0xFFFF plus 1 becomes 0.
        var id = (ushort)((query[0] << 8 | query[1]) + idDelta);
        // Flags 0x81 set QR and RD, with TC (0x02) added when truncating; the second byte is RA
        // with RCODE 0 (0x80) or RCODE 3 (0x83); ANCOUNT is 1 only for a full answer.
        byte[] header = [(byte)(id >> 8), (byte)id, (byte)(0x81 | (truncate ? 0x02 : 0)), (byte)(found ? 0x80 : 0x83), 0, 1, 0, (byte)(found && !truncate ? 1 : 0), 0, 0, 0, 0];
        if (!found || truncate) return [.. header, .. question];
        // The answer names the question through a compression pointer to offset 12.
        return [.. header, .. question, 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. IPAddress.Parse(ip!).GetAddressBytes()];
    }

    /// <summary>A SOCKS5 server that selects <paramref name="method"/> and answers CONNECT with <paramref name="reply"/>.</summary>
    public void Socks(string address, int port, byte method = 0, byte reply = 0) =>
        Tcp(address, port, async stream =>
        {
            // 300 bytes is large enough for a CONNECT request with a domain name, which is at most
            // 262 bytes.
            var buffer = new byte[300];
            // Reads the client greeting (version, method count, one method) and answers with the
            // chosen method.
            await stream.ReadAsync(buffer, 0, 3);
            await stream.WriteAsync([5, method], 0, 2);
            // Any method other than 0 (no authentication) ends the exchange after the selection
            // reply, as the client is expected to give up.
            if (method != 0) return;
            await stream.ReadAsync(buffer, 0, buffer.Length);
            await stream.WriteAsync([5, reply, 0, 1, 127, 0, 0, 1, 0, 80], 0, 10);
        });

    public void Dispose()
    {
        // Cancelling first makes the loops see the stop request once their pending accept or
        // receive fails on the disposed socket.
        _stop.Cancel();
        foreach (var item in _owned) item.Dispose();
    }

    private sealed class Stopper(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}
