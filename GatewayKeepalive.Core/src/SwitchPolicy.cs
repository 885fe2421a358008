/*
 * Decides when automatic control should move between the proxy and direct gateways, based on
 * consecutive health results and cooldown timers. Evaluate is called once per health round and
 * returns false to leave the proxy, true to go back to it, or null to stay. Switched and Failed
 * record the outcome of a switch attempt, so later decisions respect the cooldowns.
 */
namespace GatewayKeepalive.Core;

public sealed class SwitchPolicy(TimeProvider? timeProvider = null)
{
    private readonly TimeProvider _clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Timestamps are raw TimeProvider ticks, compared only through GetElapsedTime.
    /// </summary>
    private long? _lastSwitch;
    private long? _retryAfterFailure;
    public int SuccessCount { get; private set; }
    public int FailureCount { get; private set; }

    public void Reset()
    {
        SuccessCount = 0;
        FailureCount = 0;
    }

    public void Switched()
    {
        Reset();
        _lastSwitch = _clock.GetTimestamp();
        _retryAfterFailure = null;
    }

    public void Failed()
    {
        Reset();
        _retryAfterFailure = _clock.GetTimestamp();
    }

    public bool? Evaluate(AppSettings settings, NetworkMode mode, HealthReport health)
    {
        if (settings.Policy != ControlPolicy.Auto || mode is not (NetworkMode.Proxy or NetworkMode.Direct))
        {
            // Reset clears the counters but not the timestamps, so the cooldowns still apply after
            // a pause or a manual policy.
            Reset();
            return null;
        }

        if (mode == NetworkMode.Proxy)
        {
            // In Proxy mode, any round where the proxy or the internet is unhealthy counts as a
            // failure; the count is capped at the threshold.
            FailureCount = health.ProxyHealthy && health.InternetHealthy
                ? 0
                : Math.Min(FailureCount + 1, settings.FailureThreshold);
            SuccessCount = 0;
            return FailureCount >= settings.FailureThreshold
                && CooldownExpired(settings.FailureCooldownSeconds)
                    ? false
                    : null;
        }

        // In Direct mode only proxy health is counted, and one unhealthy round drops the streak to
        // zero.
        SuccessCount = health.ProxyHealthy ? Math.Min(SuccessCount + 1, settings.SuccessThreshold) : 0;
        FailureCount = 0;
        return SuccessCount >= settings.SuccessThreshold
            && CooldownExpired(settings.RecoveryCooldownSeconds)
                ? true
                : null;
    }

    /// <summary>
    /// Both timers must have passed: at least seconds since the last switch, and at least max(30,
    /// seconds) since the last failure. With 10 seconds and a failure 20 seconds ago, this stays
    /// false until 30 seconds.
    /// </summary>
    private bool CooldownExpired(int seconds)
    {
        var now = _clock.GetTimestamp();
        return (_lastSwitch is null || _clock.GetElapsedTime(_lastSwitch.Value, now).TotalSeconds >= seconds)
            && (_retryAfterFailure is null || _clock.GetElapsedTime(_retryAfterFailure.Value, now).TotalSeconds >= Math.Max(30, seconds));
    }
}
