/*
 * Defines the backend contract for listing adapters, capturing a snapshot and writing routes or
 * DNS, plus guarded write helpers that re-capture the adapter first and refuse to write if it no
 * longer matches an expected snapshot. JsonStore persists settings-like objects as JSON through a
 * temporary file that then replaces the target. FileLog buffers timestamped lines under a lock and
 * flushes them to the first writable directory from a fallback chain. SwitchJournal records the
 * before and intended snapshots of a switch together with its stage.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace GatewayKeepalive.Core;

public interface INetworkBackend
{
    Task<IReadOnlyList<AdapterInfo>> ListAdaptersAsync(CancellationToken cancellationToken);
    Task<NetworkSnapshot> CaptureAsync(Guid adapterId, CancellationToken cancellationToken);
    Task WriteRoutesAsync(NetworkSnapshot desired, CancellationToken cancellationToken);
    Task WriteDnsAsync(Guid adapterId, DnsConfiguration desired, CancellationToken cancellationToken);
    bool IsAdministrator { get; }

    void ConfigureIdentity(AppSettings settings);
}

public static class NetworkBackendExtensions
{
    /// <summary>
    /// Captures the adapter named by expected.Adapter.Id and compares it with expected; on any
    /// difference it throws InvalidOperationException without writing, so routes changed by someone
    /// else since expected was taken are not overwritten.
    /// </summary>
    public static async Task WriteRoutesGuardedAsync(this INetworkBackend backend, NetworkSnapshot desired, NetworkSnapshot expected, CancellationToken cancellationToken)
    {
        var current = await backend.CaptureAsync(expected.Adapter.Id, cancellationToken);
        if (!NetworkComparison.SameConfiguration(expected, current)) throw new InvalidOperationException("路由写入前现场已变化，停止覆盖外部配置。");
        await backend.WriteRoutesAsync(desired, cancellationToken);
    }

    /// <summary>
    /// Same guard for DNS, except the capture uses the adapterId argument rather than
    /// expected.Adapter.Id.
    /// </summary>
    public static async Task WriteDnsGuardedAsync(this INetworkBackend backend, Guid adapterId, DnsConfiguration desired, NetworkSnapshot expected, CancellationToken cancellationToken)
    {
        var current = await backend.CaptureAsync(adapterId, cancellationToken);
        if (!NetworkComparison.SameConfiguration(expected, current)) throw new InvalidOperationException("DNS 写入前现场已变化，停止覆盖外部配置。");
        await backend.WriteDnsAsync(adapterId, desired, cancellationToken);
    }
}

public sealed class JsonStore(string directory)
{
    /// <summary>
    /// Enums are read and written as names, property names match case-insensitively on read,
    /// non-ASCII text is written unescaped, and nullable annotations are enforced, so a null in a
    /// non-nullable member fails deserialization.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        RespectNullableAnnotations = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        Converters = { new JsonStringEnumConverter() }
    };
    public string DirectoryPath { get; } = Path.GetFullPath(directory);

    /// <summary>
    /// Returns null only when the file is missing; a file whose JSON is the literal null throws
    /// InvalidDataException instead.
    /// </summary>
    public T? Read<T>(string file) where T : class
    {
        var path = Path.Combine(DirectoryPath, file);
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? throw new InvalidDataException("配置文件为空：" + file);
    }

    public void Write<T>(string file, T value)
    {
        Directory.CreateDirectory(DirectoryPath);
        var path = Path.Combine(DirectoryPath, file);
        // A GUID suffix keeps concurrent writers from sharing a temporary file, and CreateNew
        // fails rather than reuse an existing one.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // WriteThrough plus Flush(true) push the bytes to disk before the temporary file takes
            // the target's place.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, value, Options);
                stream.Flush(true);
            }
            // Replace keeps the previous content as a .bak file; Move is used on the first write,
            // when there is nothing to replace.
            if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
            else File.Move(temporary, path);
        }
        finally
        {
            // Runs only when Replace or Move did not consume the temporary file, such as after a
            // serialization or IO failure.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public void Delete(string file) => File.Delete(Path.Combine(DirectoryPath, file));
}

public sealed class FileLog
{
    /// <summary>
    /// Caps the buffer at the newest lines: with 205 pending, the oldest 5 are dropped.
    /// </summary>
    const int PendingLimit = 200;
    readonly object _gate;
    readonly List<string> _pending;
    string _directory;
    string? _active;
    string? _failure;

    public FileLog(string directory)
    {
        _gate = new object();
        _pending = [];
        _directory = directory;
    }

    /// <summary>
    /// The last directory that accepted a flush, or the configured one before any success.
    /// </summary>
    public string ActiveDirectory { get { lock (_gate) return _active ?? _directory; } }
    public string? LastFailure { get { lock (_gate) return _failure; } }

    public void Write(string message)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            _pending.Add(line);
            if (_pending.Count > PendingLimit) _pending.RemoveRange(0, _pending.Count - PendingLimit);
            // Every Write attempts a flush, so lines stay buffered only while every candidate
            // directory fails.
            TryFlush();
        }
    }

    /// <summary>
    /// Must run under _gate. The first candidate that accepts the whole buffer becomes active and
    /// clears it, and failures from earlier candidates are kept in _failure; if every candidate
    /// fails, the buffer is kept and _failure lists all errors.
    /// </summary>
    void TryFlush()
    {
        var errors = new List<string>(3);
        foreach (var target in Candidates())
        {
            if (Append(target, _pending, out var error))
            {
                // A first success sets _active without a relocation note; only a change from a
                // previous directory adds one.
                var moved = _active is not null && !string.Equals(_active, target, StringComparison.OrdinalIgnoreCase);
                _active = target;
                _pending.Clear();
                _failure = errors.Count == 0 ? null : string.Join("；", errors);
                if (moved)
                {
                    var note = new[] { $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] 日志目录改为 {target}{Environment.NewLine}" };
                    Append(target, note, out _);
                }
                Prune(target);
                return;
            }
            errors.Add(error!);
        }
        _failure = string.Join("；", errors);
    }

    /// <summary>
    /// Tried in order: configured directory, LocalLow, the Low folder under the temp path, the TEMP
    /// variable's folder, then CommonApplicationData.
    /// </summary>
    IEnumerable<string> Candidates()
    {
        yield return _directory;
        foreach (var directory in LowIntegrityDirectories()) yield return directory;
        var temporary = Environment.GetEnvironmentVariable("TEMP");
        if (!string.IsNullOrWhiteSpace(temporary)) yield return Path.Combine(temporary, "GatewayKeepalive", "logs");
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (!string.IsNullOrWhiteSpace(common)) yield return Path.Combine(common, "GatewayKeepalive", "logs");
    }

    static IEnumerable<string> LowIntegrityDirectories()
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profile)) yield return Path.Combine(profile, "AppData", "LocalLow", "GatewayKeepalive", "logs");
        yield return Path.Combine(Path.GetTempPath(), "Low", "GatewayKeepalive", "logs");
    }

    /// <summary>
    /// Writes to one file per local calendar day; the listed exceptions become a message with type,
    /// hex HResult and text, and any other exception propagates.
    /// </summary>
    static bool Append(string target, IEnumerable<string> lines, out string? error)
    {
        error = null;
        try
        {
            Directory.CreateDirectory(target);
            File.AppendAllText(Path.Combine(target, $"gateway-{DateTime.Now:yyyy-MM-dd}.log"), string.Concat(lines));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException or ArgumentException)
        {
            error = $"{target}（{exception.GetType().Name} 0x{exception.HResult:X8} {exception.Message.Trim()}）";
            return false;
        }
    }

    /// <summary>
    /// Deletes only logs in target last written more than 14 days ago, ignoring files or
    /// directories it cannot access.
    /// </summary>
    static void Prune(string target)
    {
        try
        {
            foreach (var path in Directory.EnumerateFiles(target, "gateway-*.log"))
                if (File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-14))
                    try { File.Delete(path); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }
}

public sealed record SwitchJournal(NetworkSnapshot Before, NetworkSnapshot Intended, string Stage, DateTimeOffset StartedAt);
