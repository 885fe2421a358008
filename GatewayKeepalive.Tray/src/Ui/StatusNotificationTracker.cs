/*
 * Turns successive AppStatus snapshots into tray notifications, returning at most one switch
 * notice and one fault notice per call. Across calls the tracker keeps the last switch time, the
 * active fault key and a set of keys already notified, so each status should be passed in order to
 * one instance. The first call only records the current state and returns an empty list, so a
 * switch or fault already present then is not announced.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GatewayKeepalive.Core;

namespace GatewayKeepalive.Tray.Ui;

internal sealed record StatusNotification(string Key, string Title, string Message, ToolTipIcon Icon);

internal sealed class StatusNotificationTracker
{
    private readonly HashSet<string> _seenEvents = new(StringComparer.Ordinal);
    private bool _initialized;
    private DateTimeOffset? _lastSwitchAt;
    private string? _activeFaultKey;

    public IReadOnlyList<StatusNotification> Observe(AppStatus status)
    {
        var result = new List<StatusNotification>(2);
        var switchedAt = status.LastSwitchAt;
        // A switch is new only in Proxy or Direct mode and when its timestamp differs from the
        // last recorded one. A null timestamp leaves _lastSwitchAt as it is.
        var hasNewAutomaticSwitch =
            status.Mode is NetworkMode.Proxy or NetworkMode.Direct &&
            switchedAt is not null &&
            switchedAt != _lastSwitchAt;

        var network = status.Network?.Adapter.NetworkFingerprint ?? "unknown";
        var isFaultMode = status.Mode is NetworkMode.Degraded or
            NetworkMode.Disconnected or
            NetworkMode.ExternalConfiguration or
            NetworkMode.RecoveryRequired;
        // The key holds both mode and network fingerprint, so the same mode on another network
        // notifies again: "fault:Disconnected:A" followed by "fault:Disconnected:B" yields two
        // notices.
        var faultKey = isFaultMode ? $"fault:{status.Mode}:{network}" : null;

        if (!_initialized)
        {
            _initialized = true;
            _lastSwitchAt = hasNewAutomaticSwitch ? switchedAt : null;
            _activeFaultKey = faultKey;
            if (hasNewAutomaticSwitch && switchedAt is not null)
            {
                Remember(SwitchKey(status, switchedAt.Value));
            }
            if (faultKey is not null)
            {
                Remember(faultKey);
            }
            return result;
        }

        if (hasNewAutomaticSwitch && switchedAt is not null)
        {
            _lastSwitchAt = switchedAt;
        }

        if (hasNewAutomaticSwitch && switchedAt is not null)
        {
            var key = SwitchKey(status, switchedAt.Value);
            if (Mark(key))
            {
                var title = status.Mode == NetworkMode.Proxy
                    ? "已切换到旁路由"
                    : "已切换到主路由直连";
                var target = status.Network?.Gateway ?? "网关已更新";
                result.Add(new StatusNotification(
                    key,
                    title,
                    $"{target} · {Clip(status.Message, 120)}",
                    ToolTipIcon.Info));
            }
        }

        // Forgetting the previous fault key when the fault changes or ends lets that fault notify
        // again if it comes back later.
        if (_activeFaultKey is not null && _activeFaultKey != faultKey)
        {
            _seenEvents.Remove(_activeFaultKey);
        }

        // While the same fault persists this block is skipped, so a lasting fault notifies only
        // once.
        if (faultKey is not null && faultKey != _activeFaultKey)
        {
            _activeFaultKey = faultKey;
            if (Mark(faultKey))
            {
                var (title, icon) = status.Mode switch
                {
                    NetworkMode.RecoveryRequired => ("需要恢复网络配置", ToolTipIcon.Error),
                    NetworkMode.ExternalConfiguration => ("检测到外部网络配置", ToolTipIcon.Warning),
                    NetworkMode.Disconnected => ("目标网卡未连接", ToolTipIcon.Error),
                    _ => ("网络持续异常", ToolTipIcon.Warning)
                };
                result.Add(new StatusNotification(faultKey, title, Clip(status.Message, 150), icon));
            }
        }
        else if (faultKey is null)
        {
            _activeFaultKey = null;
        }

        return result;
    }

    private static string SwitchKey(AppStatus status, DateTimeOffset at)
        => $"switch:{at.UtcTicks}:{status.Mode}";

    /// <summary>
    /// Returns true only for a key not yet seen. Once the set holds more than 64 keys it is
    /// cleared, including the key just added, so older events may notify again.
    /// </summary>
    private bool Mark(string key)
    {
        if (!_seenEvents.Add(key))
        {
            return false;
        }
        if (_seenEvents.Count > 64)
        {
            _seenEvents.Clear();
        }
        return true;
    }

    private void Remember(string key)
    {
        _seenEvents.Add(key);
        if (_seenEvents.Count > 64)
        {
            _seenEvents.Clear();
        }
    }

    /// <summary>
    /// Blank text becomes empty. Longer text keeps max-1 characters plus an ellipsis, so 200
    /// characters with max 150 become 149 characters and "…".
    /// </summary>
    private static string Clip(string text, int max)
        => string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : text.Length <= max
                ? text
                : text[..(max - 1)] + "…";
}
