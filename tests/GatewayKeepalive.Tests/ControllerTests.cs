/*
 * Drives GatewayController end to end against an in-memory network backend, a scripted health
 * probe and a JSON store in a fresh temporary directory. Each test starts by saving valid
 * settings, because that save takes over the adapter and writes the session. The tests then push
 * the controller through the paths that change the network: Auto switching, forced switches,
 * failed verification, interrupted writes that need recovery, and configuration changed from
 * outside. Assertions read both the published Status and the files and network state the
 * controller leaves behind.
 */
using GatewayKeepalive.Core;
using Xunit;

namespace GatewayKeepalive.Tests;

public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// Only the directory path is chosen here; the directory does not exist until the controller
    /// first writes to it, which the first test depends on.
    /// </summary>
    private readonly TempDir _dir = new();
    private readonly MemoryBackend _net = new();
    private readonly ScriptedProbe _probe = new();
    private readonly GatewayController _controller;

    /// <summary>
    /// The last argument is a callback that does nothing, so the tests observe the controller only
    /// through Status, the store and the backend.
    /// </summary>
    public ControllerTests() => _controller = new GatewayController(_net, _probe, new JsonStore(_dir.Path), _ => { });

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Takeover_saves_settings_and_session_and_publishes_direct()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => _controller.SaveSettingsAsync(Setup.Settings() with { ProxyGateway = "10.9.0.1" }));
        Assert.False(Directory.Exists(_dir.Path));

        await _controller.SaveSettingsAsync(Setup.Settings());

        Assert.True(File.Exists(_dir.File("settings.json")));
        Assert.True(File.Exists(_dir.File("session.json")));
        Assert.Equal(NetworkMode.Direct, _controller.Status.Mode);
        Assert.Equal(NetworkMode.Direct, _controller.Status.ActivePath);
    }

    [Fact]
    public async Task Auto_switches_to_proxy_after_successes_and_back_after_failures()
    {
        // Setup uses SuccessThreshold 2 and zero cooldowns, so two refreshes with a healthy proxy
        // are enough to switch, and nothing waits on a clock.
        await _controller.SaveSettingsAsync(Setup.Settings(ControlPolicy.Auto));
        await _controller.RefreshAsync();
        Assert.Equal(NetworkMode.Direct, _controller.Status.Mode);
        await _controller.RefreshAsync();

        Assert.Equal(NetworkMode.Proxy, _controller.Status.Mode);
        Assert.NotNull(_controller.Status.LastSwitchAt);
        // The switch is read from the route with the lowest metric, not from route order, so the
        // controller may keep the direct route at a higher metric.
        Assert.Equal("10.9.0.2", _net.Routes.OrderBy(x => x.Metric).First().Gateway);
        Assert.Equal(["10.9.0.2"], _net.Dns.Servers);

        _probe.Proxy = false;
        await _controller.RefreshAsync();
        // A single failed round only reports Degraded; the second failure reaches FailureThreshold
        // 2 and moves back to Direct.
        Assert.Equal(NetworkMode.Degraded, _controller.Status.Mode);
        await _controller.RefreshAsync();

        Assert.Equal(NetworkMode.Direct, _controller.Status.Mode);
        Assert.Equal("10.9.0.1", _net.Routes.OrderBy(x => x.Metric).First().Gateway);
        // The baseline captured at takeover had automatic DNS, so switching back restores
        // Automatic rather than writing the direct gateway as a server.
        Assert.True(_net.Dns.Automatic);
    }

    [Fact]
    public async Task Failed_verification_rolls_back_and_leaves_no_journal()
    {
        await _controller.SaveSettingsAsync(Setup.Settings());
        var before = _net.Routes;
        // VerifyInternetAsync now returns false, so the post-switch check fails after the writes
        // have already succeeded and the controller must undo them.
        _probe.Verify = false;

        var failure = await Assert.ThrowsAsync<IOException>(() => _controller.SetPolicyAsync(ControlPolicy.ForceProxy));

        Assert.StartsWith("切换未成功", failure.Message);
        Assert.True(NetworkComparison.SameRoutes(before, _net.Routes));
        Assert.True(_net.Dns.Automatic);
        Assert.False(File.Exists(_dir.File(SwitchService.JournalFile)));
        Assert.Equal(NetworkMode.Direct, _controller.Status.Mode);
        Assert.Equal(failure.Message, _controller.Status.LastEvent);
    }

    [Fact]
    public async Task Interrupted_switch_requires_recovery_and_restore_rolls_it_back()
    {
        await _controller.SaveSettingsAsync(Setup.Settings());
        var before = _net.Routes;
        // Allow decrements after comparing: with 1 the route write passes and leaves 0, then the
        // DNS write fails (0 <= 0) and so does every rollback write, leaving the journal on disk.
        _net.WritesAllowed = 1; // routes are written, then DNS and the rollback fail

        await Assert.ThrowsAsync<RecoveryRequiredException>(() => _controller.SetPolicyAsync(ControlPolicy.ForceProxy));
        Assert.True(File.Exists(_dir.File(SwitchService.JournalFile)));
        Assert.Equal(NetworkMode.RecoveryRequired, _controller.Status.Mode);

        _net.WritesAllowed = int.MaxValue;
        // Even with writes allowed again, a refresh does not resolve the pending journal by
        // itself; only RestoreAsync does.
        await _controller.RefreshAsync();
        Assert.Equal(NetworkMode.RecoveryRequired, _controller.Status.Mode);
        await Assert.ThrowsAsync<RecoveryRequiredException>(() => _controller.SaveSettingsAsync(Setup.Settings()));

        await _controller.RestoreAsync();

        Assert.False(File.Exists(_dir.File(SwitchService.JournalFile)));
        Assert.True(NetworkComparison.SameRoutes(before, _net.Routes));
        Assert.Equal(NetworkMode.Direct, _controller.Status.Mode);
        Assert.Equal(ControlPolicy.Paused, _controller.Status.Policy);
        // A fresh store reads the persisted file, so this checks that the Paused policy reached
        // disk and not only the in-memory status.
        Assert.Equal(ControlPolicy.Paused, new JsonStore(_dir.Path).Read<AppSettings>("settings.json")!.Policy);
    }

    [Fact]
    public async Task Force_proxy_switches_at_once_and_stop_restores_the_baseline()
    {
        await _controller.SaveSettingsAsync(Setup.Settings());
        var baseline = _net.Routes;

        await _controller.SetPolicyAsync(ControlPolicy.ForceProxy);
        Assert.Equal(NetworkMode.Proxy, _controller.Status.Mode);
        // Forcing a policy is persisted as well, read back through a separate store.
        Assert.Equal(ControlPolicy.ForceProxy, new JsonStore(_dir.Path).Read<AppSettings>("settings.json")!.Policy);

        await _controller.StopAsync();

        Assert.True(NetworkComparison.SameRoutes(baseline, _net.Routes));
        Assert.True(_net.Dns.Automatic);
    }

    [Fact]
    public async Task Restore_onto_another_network_starts_a_new_session_without_direct_dns()
    {
        await _controller.SaveSettingsAsync(Setup.Settings());
        var store = new JsonStore(_dir.Path);
        var session = store.Read<SessionState>("session.json")!;
        // The saved baseline is changed to a different network fingerprint while the backend still
        // reports "net-A", and a Prepared journal is added, so the restore finds a session made on
        // another network.
        store.Write("session.json", session with { Baseline = session.Baseline with { Adapter = _net.Adapter with { NetworkFingerprint = "net-B" } } });
        store.Write(SwitchService.JournalFile, new SwitchJournal(session.Expected, session.Expected, "Prepared", DateTimeOffset.UtcNow));

        // A new controller over the same store loads the session and journal from disk, as after a
        // restart.
        await new GatewayController(_net, _probe, store, _ => { }).RestoreAsync();

        var next = store.Read<SessionState>("session.json")!;
        Assert.Null(next.DirectDns);
        Assert.Equal("net-A", next.Baseline.Adapter.NetworkFingerprint);
        Assert.False(File.Exists(_dir.File(SwitchService.JournalFile)));
    }

    [Fact]
    public async Task A_network_changed_behind_the_controller_pauses_as_external()
    {
        await _controller.SaveSettingsAsync(Setup.Settings(ControlPolicy.Auto));
        // Changing the gateway without going through the controller makes the live state match
        // neither the session's baseline nor its expected state.
        _net.Routes = [_net.Routes[0] with { Gateway = "10.9.0.9" }];

        await _controller.RefreshAsync();

        Assert.Equal(NetworkMode.ExternalConfiguration, _controller.Status.Mode);
        Assert.Equal(ControlPolicy.Paused, _controller.Status.Policy);
        // Once paused as external, setting a policy is refused rather than overwriting the foreign
        // configuration.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _controller.SetPolicyAsync(ControlPolicy.ForceProxy));
    }
}
