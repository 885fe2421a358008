/*
 * Moves an adapter's IPv4 default-route preference and DNS between a direct and a proxy gateway as
 * a journaled transaction. Plan computes the desired snapshot from the current one. SwitchAsync
 * and RestoreBaselineAsync require administrator rights and no pending journal, and check that the
 * live state still matches the caller's expectation. They then write a journal, apply routes and
 * then DNS, and read the result back to verify it. On failure they call RollbackAsync with a
 * 15-second budget; if that fails too, RecoveryRequiredException is thrown.
 */
using System.Net.Sockets;

namespace GatewayKeepalive.Core;

/// <summary>
/// Raised when the live network cannot be brought back to a known snapshot, or must not be touched
/// because it no longer matches one.
/// </summary>
public sealed class RecoveryRequiredException(string message, Exception? inner = null)
    : Exception(message, inner);

public sealed class SwitchService(
    INetworkBackend backend,
    IHealthProbe probe,
    JsonStore store,
    Action<string> log)
{
    /// <summary>
    /// This single journal file in the store blocks new switches and baseline restores for as long
    /// as it exists.
    /// </summary>
    public const string JournalFile = "switch-journal.json";

    /// <summary>
    /// Only computes: it returns before with new Routes and Dns and changes nothing on the system.
    /// It refuses adapters that are down, unidentified, or using profile DNS, and those with no
    /// default route or a gateway outside the two configured ones.
    /// </summary>
    public NetworkSnapshot Plan(
        AppSettings settings,
        NetworkSnapshot before,
        bool proxy,
        DnsConfiguration? directDns = null)
    {
        settings.Validate(true);
        if (!before.Adapter.Up)
        {
            throw new InvalidOperationException("目标网卡未连接。");
        }

        if (string.IsNullOrWhiteSpace(before.Adapter.NetworkFingerprint))
        {
            throw new InvalidOperationException("无法识别 Windows 网络，暂不接管。");
        }

        if (before.Dns.ProfileServers.Length > 0)
        {
            throw new InvalidOperationException("该网卡使用网络配置文件 DNS，请先在系统中处理，程序不会覆盖。");
        }

        if (before.Routes.Length == 0)
        {
            throw new InvalidOperationException("没有可接管的 IPv4 默认路由。");
        }

        if (before.Routes.Any(x => x.Gateway != settings.DirectGateway && x.Gateway != settings.ProxyGateway))
        {
            throw new InvalidOperationException("检测到配置以外的默认网关，请核对网络后重新接管。");
        }

        var target = proxy ? settings.ProxyGateway : settings.DirectGateway;
        // The target must share a subnet with one of the adapter's IPv4 addresses and must not be
        // one of those addresses.
        if (!before.Adapter.Addresses.Any(x => IsSameSubnet(x, target)))
        {
            throw new InvalidOperationException("目标网关不在所选网卡的直连 IPv4 子网内。");
        }

        if (before.Adapter.Addresses.Any(x => x.Address == target))
        {
            throw new InvalidOperationException("网关不能是本机地址。");
        }

        var allTargetRoutes = before.Routes.Where(x => x.Gateway == target).ToArray();
        // If the adapter already uses the target and a route to it exists, that route's metric is
        // kept; otherwise the target gets metric 1.
        var targetMetric = allTargetRoutes.Length > 0 && before.Gateway == target
            ? allTargetRoutes[0].Metric
            : 1U;
        // With no route to the target yet, the first existing route is copied with the new
        // gateway, protocol 3, unlimited lifetimes, and Publish and Immortal off.
        var targetRoute = allTargetRoutes.Length == 0
            ? before.Routes[0] with
            {
                Gateway = target,
                Protocol = 3,
                ValidLifetime = uint.MaxValue,
                PreferredLifetime = uint.MaxValue,
                Publish = false,
                Immortal = false,
            }
            : allTargetRoutes[0];
        targetRoute = targetRoute with { Metric = targetMetric };
        // Other default routes are raised to at least 100 above the target: with target metric 1,
        // a route at 25 becomes 101 and one at 300 stays 300. Checked arithmetic throws
        // OverflowException when the target metric is near uint.MaxValue.
        var routes = before.Routes
            .Where(x => x.Gateway != target)
            .Select(x => x with { Metric = Math.Max(x.Metric, checked(targetMetric + 100U)) })
            .Append(targetRoute)
            .ToArray();
        // Proxy mode uses only ProxyDns; direct mode prefers an explicit directDns, then automatic
        // DNS, then the configured servers.
        var dns = proxy
            ? new DnsConfiguration(false, [settings.ProxyDns], [])
            : directDns ?? (settings.DirectDnsAutomatic
                ? DnsConfiguration.Auto
                : new DnsConfiguration(false, settings.DirectDnsServers, []));
        return before with { Routes = routes, Dns = dns };
    }

    public async Task<NetworkSnapshot> SwitchAsync(
        AppSettings settings,
        NetworkSnapshot expected,
        bool proxy,
        DnsConfiguration? directDns,
        CancellationToken cancellationToken)
    {
        if (!backend.IsAdministrator)
        {
            throw new UnauthorizedAccessException("修改默认网关需要管理员权限。");
        }

        // A leftover journal means an earlier operation did not finish, and it must be resolved
        // before another change.
        if (store.Read<SwitchJournal>(JournalFile) is not null)
        {
            throw new RecoveryRequiredException("存在未完成切换，请先恢复。");
        }

        var before = await backend.CaptureAsync(settings.AdapterId, cancellationToken);
        // Comparing against the caller's expected snapshot keeps changes made outside this program
        // from being overwritten.
        if (!NetworkComparison.SameConfiguration(expected, before))
        {
            throw new InvalidOperationException("网络配置已被外部修改，请重新保存配置以接管。");
        }

        var desired = Plan(settings, before, proxy, directDns);
        // The journal is written before any system change, so an interruption leaves the Before
        // snapshot on disk; Stage is updated before each step.
        var journal = new SwitchJournal(before, desired, "Prepared", DateTimeOffset.UtcNow);
        store.Write(JournalFile, journal);
        try
        {
            log("开始切换到 " + (proxy ? "旁路由" : "直连") + "：" + desired.Gateway);
            store.Write(JournalFile, journal with { Stage = "ApplyingRoutes" });
            if (!NetworkComparison.SameRoutes(before.Routes, desired.Routes))
            {
                await backend.WriteRoutesGuardedAsync(desired, before, cancellationToken);
            }

            store.Write(JournalFile, journal with { Stage = "ApplyingDns" });
            if (!NetworkComparison.SameDns(before.Dns, desired.Dns))
            {
                // The DNS guard is given before with the new routes, because the routes have just
                // been written.
                await backend.WriteDnsGuardedAsync(
                    settings.AdapterId,
                    desired.Dns,
                    before with { Routes = desired.Routes },
                    cancellationToken);
            }

            // Reading back catches any difference between the plan and what the system reports
            // after the writes.
            var actual = await backend.CaptureAsync(settings.AdapterId, cancellationToken);
            if (!NetworkComparison.SameConfiguration(desired, actual))
            {
                throw new IOException("路由或 DNS 写入后读回不一致。");
            }

            // The exit check gets its own RoundTimeoutMs budget and is still cancelled if the
            // caller cancels.
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            budget.CancelAfter(settings.RoundTimeoutMs);
            if (!await probe.VerifyInternetAsync(settings, actual, budget.Token))
            {
                throw new IOException("切换后 IPv4 出口验证未通过。");
            }

            // On success the journal stays on disk at stage Verified; this method does not remove
            // it.
            store.Write(JournalFile, journal with { Stage = "Verified" });
            log("路由、DNS 与实际出口验证通过。");
            return actual;
        }
        catch (Exception failure)
        {
            log("切换失败，开始恢复：" + failure.Message);
            try
            {
                // Rollback uses a fresh 15-second token instead of the caller's, so it still runs
                // after the caller's token has been cancelled.
                using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await RollbackAsync(journal, budget.Token);
            }
            catch (Exception rollback)
            {
                // Both the original failure and the rollback failure are kept together in an
                // AggregateException.
                throw new RecoveryRequiredException(
                    "切换失败且恢复未完成，自动控制已停止：" + rollback.Message,
                    new AggregateException(failure, rollback));
            }

            // Reaching this line means rollback succeeded, so the pre-switch state is back and the
            // original error is wrapped.
            throw new IOException("切换未成功，已恢复切换前配置：" + failure.Message, failure);
        }
    }

    /// <summary>
    /// Restores journal.Before after confirming the live state still belongs to this transaction,
    /// writing routes and then DNS and verifying by reading back. A mismatch throws
    /// RecoveryRequiredException and leaves the journal at stage RollingBack.
    /// </summary>
    public async Task<NetworkSnapshot> RollbackAsync(
        SwitchJournal journal,
        CancellationToken cancellationToken,
        bool retainJournal = false)
    {
        var actual = await backend.CaptureAsync(journal.Before.Adapter.Id, cancellationToken);
        if (!NetworkComparison.BelongsToTransaction(journal, actual))
        {
            throw new RecoveryRequiredException("现场已不属于本次切换，停止恢复以保护外部配置。");
        }

        store.Write(JournalFile, journal with { Stage = "RollingBack" });
        if (!NetworkComparison.SameRoutes(actual.Routes, journal.Before.Routes))
        {
            await backend.WriteRoutesGuardedAsync(journal.Before, actual, cancellationToken);
        }

        if (!NetworkComparison.SameDns(actual.Dns, journal.Before.Dns))
        {
            await backend.WriteDnsGuardedAsync(
                journal.Before.Adapter.Id,
                journal.Before.Dns,
                actual with { Routes = journal.Before.Routes },
                cancellationToken);
        }

        var restored = await backend.CaptureAsync(journal.Before.Adapter.Id, cancellationToken);
        if (!NetworkComparison.SameConfiguration(journal.Before, restored))
        {
            throw new RecoveryRequiredException("恢复后读回不一致。");
        }

        // retainJournal keeps the record, marked RolledBack; otherwise the journal is deleted,
        // which lets later switches proceed.
        if (retainJournal)
        {
            store.Write(JournalFile, journal with { Stage = "RolledBack" });
        }
        else
        {
            store.Delete(JournalFile);
        }

        log("切换前配置已恢复并读回验证。");
        return restored;
    }

    public async Task<NetworkSnapshot> RestoreBaselineAsync(
        NetworkSnapshot expected,
        NetworkSnapshot baseline,
        CancellationToken cancellationToken)
    {
        if (!backend.IsAdministrator)
        {
            throw new UnauthorizedAccessException("恢复网络需要管理员权限。");
        }

        // The baseline must describe the same network as the expected state before the live system
        // is checked.
        if (!NetworkComparison.SameNetwork(expected, baseline))
        {
            throw new RecoveryRequiredException("原始快照不属于当前网络。");
        }

        if (store.Read<SwitchJournal>(JournalFile) is not null)
        {
            throw new RecoveryRequiredException("请先处理未完成的切换日志。");
        }

        var actual = await backend.CaptureAsync(expected.Adapter.Id, cancellationToken);
        if (!NetworkComparison.SameConfiguration(expected, actual))
        {
            throw new RecoveryRequiredException("现场已被外部修改，不能覆盖。");
        }

        // Before is the live state and Desired is the baseline, so RollbackAsync in the catch
        // block returns to the state seen at the start of this call.
        var journal = new SwitchJournal(actual, baseline, "RestoringBaseline", DateTimeOffset.UtcNow);
        store.Write(JournalFile, journal);
        try
        {
            if (!NetworkComparison.SameRoutes(actual.Routes, baseline.Routes))
            {
                await backend.WriteRoutesGuardedAsync(baseline, actual, cancellationToken);
            }

            if (!NetworkComparison.SameDns(actual.Dns, baseline.Dns))
            {
                await backend.WriteDnsGuardedAsync(
                    baseline.Adapter.Id,
                    baseline.Dns,
                    actual with { Routes = baseline.Routes },
                    cancellationToken);
            }

            actual = await backend.CaptureAsync(baseline.Adapter.Id, cancellationToken);
            if (!NetworkComparison.SameConfiguration(baseline, actual))
            {
                throw new IOException("原始配置恢复后读回不一致。");
            }

            store.Write(JournalFile, journal with { Stage = "Verified" });
            return actual;
        }
        catch (Exception failure)
        {
            try
            {
                using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await RollbackAsync(journal, budget.Token);
            }
            catch (Exception rollback)
            {
                // Only the original failure is attached as the inner exception; the rollback error
                // appears only in the message.
                throw new RecoveryRequiredException("恢复失败且补偿未完成：" + rollback.Message, failure);
            }

            throw new IOException("恢复失败，已退回恢复操作前的配置。", failure);
        }
    }

    internal static bool IsSameSubnet(Ipv4Address local, string address)
    {
        if (local.PrefixLength is < 1 or > 32)
        {
            return false;
        }

        var a = System.Net.IPAddress.Parse(local.Address).GetAddressBytes();
        var b = System.Net.IPAddress.Parse(address).GetAddressBytes();
        for (var bit = 0; bit < local.PrefixLength; bit++)
        {
            var index = bit / 8;
            // Shift binds more loosely than subtraction, so this is 1 << (7 - bit % 8): bit 0
            // tests 0x80 and bit 7 tests 0x01, most significant bit first.
            var mask = (byte)(1 << 7 - bit % 8);
            if ((a[index] & mask) != (b[index] & mask))
            {
                return false;
            }
        }

        return true;
    }
}
