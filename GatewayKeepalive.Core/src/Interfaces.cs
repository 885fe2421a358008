/*
 * Declares what the tray UI can ask of the application and what a health checker must provide. The
 * tray side reads settings, status, data directory and autostart state, and receives status
 * changes through an event. It asks for refreshes, policy changes, settings saves, restore and
 * stop, and receives adapter lists. A health probe takes settings and a network snapshot and
 * returns a health report or an internet verdict.
 */
namespace GatewayKeepalive.Core;

public interface ITrayController
{
    AppSettings Settings { get; }
    AppStatus Status { get; }
    string DataDirectory { get; }
    bool AutostartEnabled { get; }
    event Action<AppStatus>? StatusChanged;
    void AppendLog(string text);
    Task<IReadOnlyList<AdapterInfo>> ListAdaptersAsync();
    Task RefreshAsync();
    Task SetPolicyAsync(ControlPolicy policy);
    Task SaveSettingsAsync(AppSettings settings);
    Task RestoreAsync();
    Task StopAsync();
    void SetAutostart(bool enabled);
}

public interface IHealthProbe
{
    Task<HealthReport> CheckAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken cancellationToken);
    Task<bool> VerifyInternetAsync(AppSettings settings, NetworkSnapshot snapshot, CancellationToken cancellationToken);
}
