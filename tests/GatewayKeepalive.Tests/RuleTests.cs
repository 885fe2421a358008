/*
 * Tests the pure rules without the network where possible: switch counting and cooldowns on a
 * manual clock, recognising network state that belongs to a journaled switch, settings validation,
 * and DNS and SOCKS5 message handling against loopback servers. SwitchPolicy is stateful, so its
 * test is one sequence in which every step depends on the counts and timers left by the step
 * before.
 */
using System.Net;
using System.Net.Sockets;
using GatewayKeepalive.Core;
using Xunit;

namespace GatewayKeepalive.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Time moves only when Advance is called, so cooldown boundaries can be hit exactly.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public long Now;
        /// <summary>
        /// Setting the frequency to ticks per second makes each timestamp a count of TimeSpan
        /// ticks, so Advance(1) is exactly one second of elapsed time.
        /// </summary>
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now;
        public void Advance(int seconds) => Now += seconds * TimeSpan.TicksPerSecond;
    }

    /// <summary>
    /// The report has no checks; SwitchPolicy is given only the two flags.
    /// </summary>
    private static HealthReport Health(bool proxy, bool internet = true) => new([], proxy, internet, DateTimeOffset.Now);

    [Fact]
    public void SwitchPolicy_counts_to_the_thresholds_and_honours_cooldowns()
    {
        var clock = new ManualClock();
        var policy = new SwitchPolicy(clock);
        // Thresholds stay at 2 from Setup; only the cooldowns change, to 60 s for recovery and 10
        // s for failure.
        var settings = Setup.Settings(ControlPolicy.Auto) with { RecoveryCooldownSeconds = 60, FailureCooldownSeconds = 10 };

        Assert.Null(policy.Evaluate(settings, NetworkMode.Direct, Health(true)));
        // A failed round resets the success streak, so the count checked next is 0.
        Assert.Null(policy.Evaluate(settings, NetworkMode.Direct, Health(false)));
        Assert.Equal(0, policy.SuccessCount);
        Assert.Null(policy.Evaluate(settings, NetworkMode.Direct, Health(true)));
        // The second healthy round in a row reaches the threshold and yields true, a switch to the
        // proxy.
        Assert.True(policy.Evaluate(settings, NetworkMode.Direct, Health(true)));

        policy.Switched();
        // Right after Switched, neither the lost internet nor the proxy failure gives a decision;
        // only after 10 seconds does the policy return false, a switch back.
        Assert.Null(policy.Evaluate(settings, NetworkMode.Proxy, Health(true, internet: false)));
        Assert.Null(policy.Evaluate(settings, NetworkMode.Proxy, Health(false)));
        clock.Advance(10);
        Assert.False(policy.Evaluate(settings, NetworkMode.Proxy, Health(false)));

        policy.Failed();
        policy.Evaluate(settings, NetworkMode.Proxy, Health(false));
        // After Failed, 29 seconds give no decision and the 30th second does, so Failed makes the
        // next switch wait 30 seconds.
        clock.Advance(29);
        Assert.Null(policy.Evaluate(settings, NetworkMode.Proxy, Health(false)));
        clock.Advance(1);
        Assert.False(policy.Evaluate(settings, NetworkMode.Proxy, Health(false)));

        // Pausing returns no decision and clears the failure count, so a later Auto run starts
        // counting again.
        Assert.Null(policy.Evaluate(settings with { Policy = ControlPolicy.Paused }, NetworkMode.Proxy, Health(false)));
        Assert.Equal(0, policy.FailureCount);
        Assert.Null(policy.Evaluate(settings, NetworkMode.Degraded, Health(true)));
    }

    [Fact]
    public void BelongsToTransaction_accepts_either_side_and_rejects_foreign_state()
    {
        var adapter = new AdapterInfo(Guid.NewGuid(), 3, "eth", true, [], 1, "net-A");
        var direct = new RouteEntry("10.9.0.1", 1, 9, 3);
        var proxy = new RouteEntry("10.9.0.2", 1, 9, 3);
        var before = new NetworkSnapshot(adapter, [direct], DnsConfiguration.Auto, [], DateTimeOffset.Now);
        // The intended state adds the proxy route and moves the direct route to metric 101, with
        // the proxy as a manual DNS server.
        var intended = before with { Routes = [proxy, direct with { Metric = 101 }], Dns = new DnsConfiguration(false, ["10.9.0.2"], []) };
        var journal = new SwitchJournal(before, intended, "ApplyingRoutes", DateTimeOffset.Now);

        Assert.True(NetworkComparison.BelongsToTransaction(journal, before));
        Assert.True(NetworkComparison.BelongsToTransaction(journal, intended));
        // This route set mixes the direct route from before with the proxy route from intended, as
        // a half-applied switch would; it is still accepted.
        Assert.True(NetworkComparison.BelongsToTransaction(journal, before with { Routes = [direct, proxy] }));
        // Only the proxy route, without any direct route, matches neither side.
        Assert.False(NetworkComparison.BelongsToTransaction(journal, before with { Routes = [proxy] }));
        Assert.False(NetworkComparison.BelongsToTransaction(journal, before with { Routes = [direct with { Gateway = "10.9.0.9" }] }));
        Assert.False(NetworkComparison.BelongsToTransaction(journal, before with { Dns = new DnsConfiguration(false, ["10.9.0.8"], []) }));
        Assert.False(NetworkComparison.BelongsToTransaction(journal, before with { Adapter = adapter with { NetworkFingerprint = "net-B" } }));
    }

    [Fact]
    public void Validate_rejects_each_invalid_field()
    {
        // Setup builds valid settings; each entry below changes one field (one entry changes two)
        // so that every rejection comes from the changed fields.
        var good = Setup.Settings();
        good.Validate();
        // Default settings pass only when configuration is not required.
        new AppSettings().Validate(requireConfigured: false);
        AppSettings[] bad =
        [
            good with { SchemaVersion = 2 },
            good with { Configured = false },
            good with { AdapterId = Guid.Empty },
            good with { ProxyDns = "127.0.0.1" },
            good with { DirectGateway = "224.0.0.1" },
            good with { ProxyGateway = good.DirectGateway },
            good with { DirectDnsAutomatic = false },
            good with { DirectDnsAutomatic = false, DirectDnsServers = ["x"] },
            good with { SocksPort = 0 },
            good with { TestHosts = ["https://a.example/"] },
            good with { TestHosts = [] },
            good with { RequiredHealthyTargets = 2 },
            good with { DirectTestHosts = ["a", "b", "c", "d", "e", "f"] },
            good with { RequiredDirectHealthyTargets = 0 },
            good with { IntervalSeconds = 0 },
            good with { FailureThreshold = 101 },
            good with { RecoveryCooldownSeconds = -1 },
            good with { ProbeTimeoutMs = 50 },
            good with { RoundTimeoutMs = 2000 },
            good with { Policy = (ControlPolicy)9 },
        ];
        foreach (var settings in bad)
            Assert.Throws<ArgumentException>(() => settings.Validate());
    }

    [Fact]
    public void ParseResponse_follows_compression_and_rejects_bad_answers()
    {
        // A one-question A query for "a.example" with id 0x1234, built by hand in DNS wire format.
        byte[] query = [0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, (byte)'a', 7, .. "example"u8.ToArray(), 0, 0, 1, 0, 1];
        var table = new Dictionary<string, string> { ["a.example"] = "127.0.0.9" };
        var answer = LoopbackServers.Answer(query, table, false, 0);

        // The expected name differs in case and has a trailing dot, so the parser compares names
        // without case and ignores that dot.
        Assert.Equal([IPAddress.Parse("127.0.0.9")], DnsProbe.ParseResponse(answer, 0x1234, "A.Example."));
        Assert.Throws<InvalidDataException>(() => DnsProbe.ParseResponse(answer, 0x1235, "a.example"));
        Assert.Throws<InvalidDataException>(() => DnsProbe.ParseResponse(answer, 0x1234, "b.example"));
        // Cutting the last byte and adding one extra byte are both rejected, so the parser needs
        // the message to end exactly where the answer ends.
        Assert.Throws<InvalidDataException>(() => DnsProbe.ParseResponse(answer.Take(answer.Length - 1).ToArray(), 0x1234, "a.example"));
        Assert.Throws<InvalidDataException>(() => DnsProbe.ParseResponse([.. answer, 0], 0x1234, "a.example"));
        var error = Assert.Throws<DnsQueryException>(() => DnsProbe.ParseResponse(LoopbackServers.Answer(query, [], false, 0), 0x1234, "a.example"));
        // Answer sets RCODE 3 (NXDOMAIN) for names missing from the table, and the exception
        // exposes that code.
        Assert.Equal(3, error.ResponseCode);
    }

    [Fact]
    public async Task QueryA_falls_back_to_tcp_when_truncated_and_rejects_a_wrong_id()
    {
        using var servers = new LoopbackServers();
        var table = new Dictionary<string, string> { ["a.example"] = "127.0.0.9" };
        // The server on .31 sets the truncation bit on UDP and leaves out the answer, so the
        // address can only come from the TCP retry on the same port.
        servers.Dns("127.0.0.31", 5353, table, truncateUdp: true);
        servers.Dns("127.0.0.32", 5353, table, idDelta: 1);
        using var timeout = new CancellationTokenSource(5000);

        Assert.Equal([IPAddress.Parse("127.0.0.9")], await DnsProbe.QueryAAsync(IPAddress.Parse("127.0.0.31"), 5353, "a.example", IPAddress.Loopback, timeout.Token));
        // The server on .32 returns an id one higher than asked, which must be rejected rather
        // than accepted as a reply.
        await Assert.ThrowsAsync<InvalidDataException>(() => DnsProbe.QueryAAsync(IPAddress.Parse("127.0.0.32"), 5353, "a.example", null, timeout.Token));
    }

    [Fact]
    public async Task Socks5_connects_and_reports_auth_demands_and_refusals()
    {
        using var servers = new LoopbackServers();
        servers.Socks("127.0.0.33", 1080);
        servers.Socks("127.0.0.34", 1080, method: 2);
        servers.Socks("127.0.0.35", 1080, reply: 5);

        async Task Connect(string server)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Parse(server), 1080);
            await Socks5Probe.ConnectAsync(client.GetStream(), "a.example", 443, CancellationToken.None);
        }

        await Connect("127.0.0.33");
        // When the server selects method 2 instead of no authentication, that method number is
        // carried in ReplyCode.
        Assert.Equal(2, (await Assert.ThrowsAsync<Socks5Exception>(() => Connect("127.0.0.34"))).ReplyCode);
        Assert.Equal(5, (await Assert.ThrowsAsync<Socks5Exception>(() => Connect("127.0.0.35"))).ReplyCode);
    }
}
