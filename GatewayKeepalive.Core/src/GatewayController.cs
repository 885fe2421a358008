/*
 * Runs a periodic health-check loop alongside user commands that move the monitored adapter
 * between the direct and proxy gateways. The background loop calls RefreshAsync on an interval.
 * That call, SaveSettingsAsync, SetPolicyAsync and RestoreAsync all run through Locked on one
 * semaphore, so captures, journal reads and switches never interleave. State persists in three
 * JSON files: settings, session (baseline, expected snapshot, direct DNS, settings fingerprint)
 * and a switch journal whose presence marks an unfinished switch and blocks automatic writes until
 * RestoreAsync handles it. Every outcome goes through Publish, and StopAsync may restore the
 * network before cancelling the loop and marking the controller stopped.
 */
namespace GatewayKeepalive.Core;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class GatewayController : ITrayController
{
    public AppSettings Settings => _settings;
    public AppStatus Status => _status;
    public string DataDirectory => _store.DirectoryPath;
    /// <summary>
    /// Logs and rethrows any failure of the getter delegate; when no getter was supplied the
    /// default delegate returns false.
    /// </summary>
    public bool AutostartEnabled
    {
        get
        {
            try
            {
                return _getAutostart();
            }
            catch (Exception exception)
            {
                Log($"控制器读取登录自启状态失败：{exception}");
                throw;
            }
        }
    }
    /// <summary>
    /// Raised from Publish on whichever thread published, including the background loop thread;
    /// each handler is invoked separately so one throwing handler does not skip the rest.
    /// </summary>
    public event Action<AppStatus>? StatusChanged;

    private readonly INetworkBackend _backend;
    private readonly IHealthProbe _probe;
    private readonly JsonStore _store;
    /// <summary>
    /// Holds consecutive success and failure counts; it is reset whenever the observed network
    /// stops being a continuous, controlled sequence.
    /// </summary>
    private readonly SwitchPolicy _policy = new();
    private readonly SwitchService _switcher;
    private readonly Action<string> _log;
    private readonly Func<bool> _getAutostart;
    private readonly Action<bool> _setAutostart;
    /// <summary>
    /// Single-slot gate taken by Locked and StopAsync, so only one capture-and-write sequence runs
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancels the loop delay, backend captures, probes, switches and pending waits on the gate
    /// once StopAsync fires it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private AppStatus _status = AppStatus.Initial;
    /// <summary>
    /// Null means the current network has not been taken over, which blocks switching and policy
    /// changes.
    /// </summary>
    private SessionState? _session;
    private AppSettings _settings;
    private bool _sessionLoaded;
    private bool _stopped;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked so overlapping refresh requests collapse into one.
    /// </summary>
    private int _refreshPending;
    private DateTimeOffset? _lastSwitchAt;
    /// <summary>
    /// Raw TimeProvider timestamp of the previous check, used only to detect long gaps between
    /// checks.
    /// </summary>
    private long? _lastHealthCheckTimestamp;
    private string? _lastEvent;
    private DateTimeOffset? _lastEventAt;

    /// <summary>
    /// Missing settings fall back to defaults. The stored settings get Validate(false) here, while
    /// SaveSettingsAsync uses Validate(true). Without a setter delegate, SetAutostart throws
    /// NotSupportedException.
    /// </summary>
    public GatewayController(INetworkBackend backend, IHealthProbe probe, JsonStore store, Action<string> log,
        Func<bool>? getAutostart = null, Action<bool>? setAutostart = null)
    {
        _backend = backend;
        _probe = probe;
        _store = store;
        _log = log;
        _getAutostart = getAutostart ?? (() => false);
        _setAutostart = setAutostart ?? (_ => throw new NotSupportedException("自启不可用。"));
        _settings = store.Read<AppSettings>("settings.json") ?? new AppSettings();
        _settings.Validate(false);
        _backend.ConfigureIdentity(_settings);
        _session = store.Read<SessionState>("session.json");
        _sessionLoaded = true;
        // The switcher gets the wrapped Log, so its logging failures are swallowed the same way.
        _switcher = new SwitchService(backend, probe, store, Log);
    }

    /// <summary>
    /// Calling Start more than once has no effect. IntervalSeconds is read on every pass, so a
    /// saved interval applies from the next wait. Non-shutdown errors publish Degraded and the loop
    /// keeps going.
    /// </summary>
    public void Start()
    {
        if (_loop is not null) return;
        _loop = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    await RefreshAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested) { break; }
                catch (Exception exception)
                {
                    Log($"后台检查异常：{exception}");
                    Publish(_status with { Mode = NetworkMode.Degraded, Message = exception.Message });
                }
                try { await Task.Delay(TimeSpan.FromSeconds(_settings.IntervalSeconds), _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        });
    }

    /// <summary>
    /// Runs the backend listing on the thread pool; it is cancelled only through the shutdown
    /// token.
    /// </summary>
    public Task<IReadOnlyList<AdapterInfo>> ListAdaptersAsync()
        => Task.Run(() => _backend.ListAdaptersAsync(_stop.Token));

    public void AppendLog(string text) => Log(text);
    public void SetAutostart(bool enabled)
    {
        try
        {
            _setAutostart(enabled);
            Log($"控制器设置登录自启成功：启用={(enabled ? "是" : "否")}");
        }
        catch (Exception exception)
        {
            Log($"控制器设置登录自启失败：启用={(enabled ? "是" : "否")} {exception}");
            throw;
        }
    }

    /// <summary>
    /// If a refresh is already queued or running, this returns at once without waiting for it. The
    /// flag is cleared in finally even when Locked throws, for example after shutdown.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Interlocked.Exchange(ref _refreshPending, 1) != 0) return;
        try { await Locked(CheckCoreAsync).ConfigureAwait(false); }
        finally { Interlocked.Exchange(ref _refreshPending, 0); }
    }

    private async Task CheckCoreAsync()
    {
        // A gap longer than max(30, IntervalSeconds*3 + RoundTimeoutMs/1000) seconds resets the
        // counters. For example, 10 s and 5000 ms give max(30, 35) = 35 s, while 5 s and 2500 ms
        // give 15 + 2 = 17 under integer division, so the 30 s floor applies.
        var now = TimeProvider.System.GetTimestamp();
        if (_lastHealthCheckTimestamp is { } previous
            && TimeProvider.System.GetElapsedTime(previous, now).TotalSeconds >
                Math.Max(30, _settings.IntervalSeconds * 3 + _settings.RoundTimeoutMs / 1000))
        {
            _policy.Reset();
            Log("检测中断较久（可能休眠唤醒），清零连续计数并重新确认网络。");
        }
        _lastHealthCheckTimestamp = now;
        if (!_settings.Configured) { Publish(AppStatus.Initial); return; }

        NetworkSnapshot current;
        // A capture failure shows as Disconnected with zeroed counters; cancellation is not caught
        // and ends the check.
        try { current = await _backend.CaptureAsync(_settings.AdapterId, _stop.Token).ConfigureAwait(false); }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _policy.Reset();
            Publish(_status with
            {
                Mode = NetworkMode.Disconnected, Network = null, Health = null, Message = exception.Message,
                SuccessCount = 0, FailureCount = 0
            });
            return;
        }
        if (!_sessionLoaded)
        {
            _session = _store.Read<SessionState>("session.json");
            _sessionLoaded = true;
        }
        // A journal is discarded only when it is at stage Verified and both the session's expected
        // snapshot and the journal's intended snapshot match the live network. Otherwise the
        // status reports Paused and RecoveryRequired, though the saved settings are not changed
        // here.
        var journal = _store.Read<SwitchJournal>(SwitchService.JournalFile);
        if (journal is not null)
        {
            if (journal.Stage == "Verified" && _session is not null &&
                NetworkComparison.SameConfiguration(_session.Expected, current) &&
                NetworkComparison.SameConfiguration(journal.Intended, current))
            {
                _store.Delete(SwitchService.JournalFile);
            }
            else
            {
                _policy.Reset();
                Publish(new AppStatus(
                    NetworkMode.RecoveryRequired, ControlPolicy.Paused, current, null, 0, 0,
                    "发现未完成切换，请点击恢复处理；自动写入已停止。", _lastSwitchAt));
                return;
            }
        }
        if (!current.Adapter.Up || current.Adapter.Addresses.Length == 0)
        {
            _policy.Reset();
            Publish(new AppStatus(NetworkMode.Disconnected, _settings.Policy, current, null, 0, 0, "目标网卡未连接", _lastSwitchAt));
            return;
        }
        // Takeover is valid only while the settings fingerprint and the expected snapshot both
        // still match; anything else pauses monitoring until settings are saved again.
        if (_session is null || _session.SettingsFingerprint != SettingsFingerprint(_settings) ||
            !NetworkComparison.SameConfiguration(_session.Expected, current))
        {
            _policy.Reset();
            Publish(new AppStatus(NetworkMode.ExternalConfiguration, ControlPolicy.Paused, current, null, 0, 0,
                "网络或配置发生变化，请核对设置并重新保存以接管。", _lastSwitchAt));
            return;
        }

        var actualMode = Classify(current);
        if (actualMode == NetworkMode.ExternalConfiguration)
        {
            _policy.Reset();
            Publish(new AppStatus(actualMode, ControlPolicy.Paused, current, null, 0, 0, "当前网关不是配置的主/旁路由。", _lastSwitchAt));
            return;
        }
        // The policy sees each probe result in turn; a null decision means stay on the current
        // path.
        var health = await _probe.CheckAsync(_settings, current, _stop.Token).ConfigureAwait(false);
        var desired = _policy.Evaluate(_settings, actualMode, health);
        // Only a failed internet check, or a failed proxy check while on the proxy path, shows as
        // Degraded. On the direct path an unhealthy proxy changes only the message.
        var mismatch = !health.InternetHealthy || (actualMode == NetworkMode.Proxy && !health.ProxyHealthy);
        Publish(new AppStatus(
            mismatch ? NetworkMode.Degraded : actualMode, _settings.Policy, current, health, _policy.SuccessCount,
            _policy.FailureCount,
            !health.InternetHealthy ? "当前 IPv4 出口检测失败" :
            actualMode == NetworkMode.Proxy && !health.ProxyHealthy ? "旁路由健康检查失败，当前出口仍可达" :
            actualMode == NetworkMode.Direct && !health.ProxyHealthy ? "主路由直连正常，旁路由暂不可用" :
            _settings.Policy == ControlPolicy.Paused ? "已暂停自动切换，继续监测" : "检测正常",
            _lastSwitchAt));
        Log($"检查 {actualMode} 旁路由={health.ProxyHealthy} 出口={health.InternetHealthy} 成功={_policy.SuccessCount} 失败={_policy.FailureCount}");
        // Switch errors are logged but not rethrown, so the loop continues; SwitchCoreAsync has
        // already published the failure status.
        if (desired is { } wantProxy)
        {
            try { await SwitchCoreAsync(wantProxy).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                Log($"自动切换失败：{exception.Message}");
            }
        }
    }

    /// <summary>
    /// Validation, the journal check and planning both directions against the live snapshot all
    /// happen before any file is written, so if any of them throws, the stored files stay as they
    /// were.
    /// </summary>
    public Task SaveSettingsAsync(AppSettings settings) => Locked(async () =>
    {
        settings.Validate(true);
        if (_store.Read<SwitchJournal>(SwitchService.JournalFile) is not null)
            throw new RecoveryRequiredException("请先恢复未完成的切换。");
        _backend.ConfigureIdentity(settings);
        var current = await _backend.CaptureAsync(settings.AdapterId, _stop.Token).ConfigureAwait(false);
        _switcher.Plan(settings, current, false);
        _switcher.Plan(settings, current, true);
        // While the session still matches the live network, its original baseline is kept, so
        // saving again after a switch does not record the switched state as the pre-takeover
        // snapshot.
        var sessionMatches = _session is not null &&
                             NetworkComparison.SameConfiguration(_session.Expected, current);
        var baseline = sessionMatches ? _session!.Baseline : current;
        // Uses the live DNS only when the adapter is on the direct gateway, otherwise the
        // session's direct DNS if the session still matches. For example, on the proxy gateway
        // with no matching session the value is null, and preserving the original DNS is refused.
        var existingDns = current.Gateway == settings.DirectGateway ? current.Dns : sessionMatches ? _session!.DirectDns : null;
        if (settings.PreserveOriginalDirectDns && existingDns is null)
        {
            throw new InvalidOperationException(
                "当前已在旁路由且没有可信的原直连 DNS。请取消“直连恢复原 DNS”，明确选择自动或静态 DNS 后保存。");
        }
        var directDns = settings.PreserveOriginalDirectDns
            ? existingDns
            : settings.DirectDnsAutomatic ? DnsConfiguration.Auto
            : new DnsConfiguration(false, settings.DirectDnsServers, []);
        var session = new SessionState(baseline, current, directDns, SettingsFingerprint(settings));
        _store.Write("session.json", session);
        _store.Write("settings.json", settings);
        _session = session;
        _sessionLoaded = true;
        _settings = settings;
        _policy.Reset();
        Publish(new AppStatus(Classify(current), settings.Policy, current, null, 0, 0, "配置已保存并接管当前网络", _lastSwitchAt));
        // Forced policies switch immediately inside the same locked section; other policies leave
        // decisions to the loop.
        if (settings.Policy is ControlPolicy.ForceProxy or ControlPolicy.ForceDirect)
            await SwitchCoreAsync(settings.Policy == ControlPolicy.ForceProxy).ConfigureAwait(false);
    });

    /// <summary>
    /// The capture, session match and journal check must all pass before anything is written. The
    /// fingerprint ignores Policy, so the stored session remains valid after this write.
    /// </summary>
    public Task SetPolicyAsync(ControlPolicy policy) => Locked(async () =>
    {
        if (!Enum.IsDefined(policy)) throw new ArgumentException("模式无效。");
        if (!_settings.Configured) throw new InvalidOperationException("请先打开设置并选择网卡。");
        var currentNetwork = await _backend.CaptureAsync(_settings.AdapterId, _stop.Token).ConfigureAwait(false);
        if (_session is null || _session.SettingsFingerprint != SettingsFingerprint(_settings) ||
            !NetworkComparison.SameConfiguration(_session.Expected, currentNetwork))
        {
            throw new InvalidOperationException("请核对并重新保存设置后接管当前网络。");
        }
        if (_store.Read<SwitchJournal>(SwitchService.JournalFile) is not null)
            throw new RecoveryRequiredException("请先处理未完成切换。");
        var settings = _settings with { Policy = policy };
        _store.Write("settings.json", settings);
        _settings = settings;
        _policy.Reset();
        Publish(_status with { Policy = policy, Message = "已切换控制策略" });
        if (policy is ControlPolicy.ForceProxy or ControlPolicy.ForceDirect)
            await SwitchCoreAsync(policy == ControlPolicy.ForceProxy).ConfigureAwait(false);
    });

    /// <summary>
    /// Callers hold the gate. The updated session is written before the journal is deleted; if the
    /// process ends between the two, the leftover journal goes through the journal check in
    /// CheckCoreAsync.
    /// </summary>
    private async Task SwitchCoreAsync(bool proxy)
    {
        if (_session is null) throw new InvalidOperationException("尚未接管网络。");
        Publish(_status with { Mode = NetworkMode.Switching, Message = proxy ? "正在切换旁路由…" : "正在恢复直连…" });
        try
        {
            var expected = await _switcher.SwitchAsync(_settings, _session.Expected, proxy, _session.DirectDns, _stop.Token).ConfigureAwait(false);
            var session = _session with { Expected = expected };
            _store.Write("session.json", session);
            _session = session;
            _store.Delete(SwitchService.JournalFile);
            _lastSwitchAt = DateTimeOffset.Now;
            _policy.Switched();
            Publish(new AppStatus(proxy ? NetworkMode.Proxy : NetworkMode.Direct, _settings.Policy,
                expected, null, 0, 0, proxy ? "已切换旁路由并验证出口" : "已恢复主路由直连并验证出口", _lastSwitchAt));
        }
        catch (Exception exception)
        {
            // A RecoveryRequiredException or a remaining journal pauses automatic switching in the
            // stored settings too. Otherwise the mode is taken from the last expected snapshot,
            // and the exception is rethrown in both cases.
            _policy.Failed();
            var recoveryRequired = exception is RecoveryRequiredException || _store.Read<SwitchJournal>(SwitchService.JournalFile) is not null;
            if (recoveryRequired)
            {
                var paused = _settings with { Policy = ControlPolicy.Paused };
                _store.Write("settings.json", paused);
                _settings = paused;
            }
            Publish(_status with
            {
                Mode = recoveryRequired ? NetworkMode.RecoveryRequired : Classify(_session!.Expected),
                Policy = _settings.Policy, Message = exception.Message, SuccessCount = 0, FailureCount = 0
            });
            throw;
        }
    }

    /// <summary>
    /// Pausing is persisted before any rollback so the loop cannot switch again afterward. A
    /// journal takes priority and is rolled back; without one, the session's baseline is restored
    /// from its expected snapshot.
    /// </summary>
    public Task RestoreAsync() => Locked(async () =>
    {
        // Pause in the same critical section before the first blocking rollback operation.
        var paused = _settings with { Policy = ControlPolicy.Paused };
        _store.Write("settings.json", paused);
        _settings = paused;
        _policy.Reset();
        NetworkSnapshot current;
        if (_store.Read<SwitchJournal>(SwitchService.JournalFile) is { } journal)
        {
            current = await _switcher.RollbackAsync(journal, _stop.Token, retainJournal: true).ConfigureAwait(false);
        }
        else
        {
            if (_session is null)
                throw new InvalidOperationException("没有可恢复的接管前快照。");
            current = await _switcher.RestoreBaselineAsync(_session.Expected, _session.Baseline, _stop.Token)
                .ConfigureAwait(false);
        }
        SessionState next;
        // When the result is the same network as the baseline, the baseline and direct DNS are
        // kept. Otherwise the result becomes both baseline and expected, with no stored direct
        // DNS.
        if (_session is not null && NetworkComparison.SameNetwork(_session.Baseline, current))
        {
            next = _session with { Expected = current };
        }
        else
        {
            next = new SessionState(current, current, null, SettingsFingerprint(_settings));
        }
        _store.Write("session.json", next);
        _session = next;
        _sessionLoaded = true;
        // The journal is deleted only after the new session is on disk.
        _store.Delete(SwitchService.JournalFile);
        _policy.Reset();
        Publish(new AppStatus(Classify(current), ControlPolicy.Paused, current,
            null, 0, 0, "配置已恢复并暂停自动切换", _lastSwitchAt));
    });

    /// <summary>
    /// The _stopped flag is read without the gate, so only calls made after a completed stop return
    /// early. A second restore runs when the first pass, such as a journal rollback, left the
    /// expected snapshot different from the baseline.
    /// </summary>
    public async Task StopAsync()
    {
        if (_stopped) return;
        await Locked(() =>
        {
            if (!_sessionLoaded)
            {
                _session = _store.Read<SessionState>("session.json");
                _sessionLoaded = true;
            }
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        try
        {
            if (_settings.RestoreOnExit)
            {
                var recovery = _session is not null ||
                               _store.Read<SwitchJournal>(SwitchService.JournalFile) is not null;
                if (recovery)
                {
                    await RestoreAsync().ConfigureAwait(false);
                    if (_session is not null && !NetworkComparison.SameConfiguration(
                            _session.Expected, _session.Baseline))
                    {
                        await RestoreAsync().ConfigureAwait(false);
                    }
                }
            }
        }
        finally
        {
            // A failed restore still ends the loop and marks the controller stopped, and its
            // exception then reaches the caller.
            _stop.Cancel();
            if (_loop is not null) await _loop.ConfigureAwait(false);
            // Taking the gate waits out any locked work still running, so once _stopped is set every
            // later Locked call skips its work.
            await _gate.WaitAsync().ConfigureAwait(false);
            try { _stopped = true; }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// Runs on the thread pool so callers are not blocked by synchronous steps. Waiting is
    /// cancelled by the shutdown token, and after StopAsync the work is silently skipped.
    /// </summary>
    private Task Locked(Func<Task> work) => Task.Run(async () =>
    {
        await _gate.WaitAsync(_stop.Token).ConfigureAwait(false);
        try { if (!_stopped) await work().ConfigureAwait(false); }
        finally { _gate.Release(); }
    });

    /// <summary>
    /// Only the gateway is compared, not DNS; if both configured gateways were equal, Proxy would
    /// win because it is checked first.
    /// </summary>
    private NetworkMode Classify(NetworkSnapshot snapshot)
        => snapshot.Gateway == _settings.ProxyGateway ? NetworkMode.Proxy :
           snapshot.Gateway == _settings.DirectGateway ? NetworkMode.Direct :
           NetworkMode.ExternalConfiguration;
    /// <summary>
    /// Policy, Notifications and RestoreOnExit are fixed before hashing, so changing them keeps the
    /// takeover valid, while any other settings change yields a new hex SHA-256 and forces a
    /// re-save.
    /// </summary>
    private static string SettingsFingerprint(AppSettings settings)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            settings with { Policy = ControlPolicy.Paused, Notifications = true, RestoreOnExit = false },
            JsonStore.Options)));
    /// <summary>
    /// Only IO and access errors from the log sink are swallowed; any other exception propagates to
    /// the caller.
    /// </summary>
    private void Log(string text)
    {
        try { _log(text); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An event is recorded for a new switch time, entry into a problem mode, or the two message
    /// prefixes. ActivePath is derived from the snapshot's gateway, and without a snapshot it is
    /// Initial only for Initial status. _status is replaced before handlers run.
    /// </summary>
    private void Publish(AppStatus status)
    {
        if (status.LastSwitchAt is not null && status.LastSwitchAt != _status.LastSwitchAt ||
            status.Mode != _status.Mode && status.Mode is NetworkMode.Degraded or NetworkMode.ExternalConfiguration
            or NetworkMode.Disconnected or NetworkMode.RecoveryRequired ||
            status.Message.StartsWith("切换未成功", StringComparison.Ordinal) ||
            status.Message.StartsWith("配置已恢复", StringComparison.Ordinal))
        {
            _lastEvent = status.Message;
            _lastEventAt = DateTimeOffset.Now;
        }
        status = status with
        {
            LastEvent = _lastEvent,
            LastEventAt = _lastEventAt,
            ActivePath = status.Network is null
                ? status.Mode == NetworkMode.Initializing ? NetworkMode.Initializing : NetworkMode.ExternalConfiguration
                : Classify(status.Network)
        };
        _status = status;
        foreach (var handler in StatusChanged?.GetInvocationList() ?? [])
        {
            try { ((Action<AppStatus>)handler).Invoke(status); }
            catch (Exception exception) { Log($"界面订阅失败：{exception.Message}"); }
        }
    }
}
