/*
 * Holds baseline and expected snapshots, optional direct DNS, and settings fingerprint.
 */
namespace GatewayKeepalive.Core;

public sealed record SessionState(
    NetworkSnapshot Baseline,
    NetworkSnapshot Expected,
    DnsConfiguration? DirectDns,
    string SettingsFingerprint = "");
