/*
 * Runs a one-shot diagnostic against the Windows network backend and prints the result as JSON. It
 * loads settings from --config or a default path under local app data, and lets --adapter override
 * the adapter id before the backend identity is configured. It always reports adapters and
 * snapshots, and adds a probe health report and a switch plan only when asked. Any failure in the
 * main block becomes an error object with exit code 1, and that output is still serialized,
 * optionally written to --output, and printed.
 */
using System.Text.Json;
using GatewayKeepalive.Core;

namespace GatewayKeepalive.Windows;

public static class DiagnosticCommands
{
    public static async Task<int> RunAsync(string[] args)
    {
        var exitCode = 0;
        object output;
        try
        {
            var backend = new WindowsNetworkBackend();
            var adapters = await backend.ListAdaptersAsync();
            var settingsPath = Option(args, "--config") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayKeepalive", "settings.json");
            var settings = File.Exists(settingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settingsPath), JsonStore.Options) ?? throw new InvalidDataException("配置为空。")
                : new AppSettings();
            var adapter = Option(args, "--adapter");
            // Guid.Parse throws on a malformed id, so the outer catch reports it and the exit code
            // becomes 1.
            if (adapter is not null) settings = settings with { AdapterId = Guid.Parse(adapter), Configured = true };
            backend.ConfigureIdentity(settings);

            var snapshots = new List<object>();
            var selected = settings.AdapterId;
            // An empty AdapterId captures every listed adapter; otherwise only the matching one. A
            // failed capture is recorded as an error entry instead of aborting the loop.
            foreach (var item in adapters.Where(x => selected == Guid.Empty || x.Id == selected))
            {
                try { snapshots.Add(await backend.CaptureAsync(item.Id)); }
                catch (Exception ex) { snapshots.Add(new { adapter = item, error = ex.Message }); }
            }

            object? plan = null;
            HealthReport? health = null;
            if (args.Contains("--dry-run") || args.Contains("--probe"))
            {
                settings.Validate(requireConfigured: true);
                var snapshot = await backend.CaptureAsync(settings.AdapterId);
                var probe = new NetworkHealthProbe(backend.ValidateRoute);
                if (args.Contains("--probe")) health = await probe.CheckAsync(settings, snapshot);
                if (args.Contains("--dry-run"))
                {
                    var service = new SwitchService(backend, probe, new JsonStore(Path.GetDirectoryName(settingsPath)!), _ => { });
                    // The third argument is true unless --direct is given. DNS is passed only when
                    // the current gateway already equals DirectGateway and
                    // PreserveOriginalDirectDns is set; otherwise it is null.
                    plan = service.Plan(settings, snapshot, !args.Contains("--direct"), snapshot.Gateway == settings.DirectGateway && settings.PreserveOriginalDirectDns ? snapshot.Dns : null);
                }
            }

            object?route;
            // A failed route lookup is kept in the output rather than failing the whole run.
            try { route = backend.DescribeBestRoute("1.1.1.1"); }
            catch (Exception ex) { route = new { error = ex.Message }; }
            output = new { ok = true, backend.IsAdministrator, nativeLayoutVerified = WindowsNetworkBackend.NativeLayout(), adapters, snapshots, route, plan, health };
        }
        catch (Exception ex)
        {
            // The full exception text, including the stack trace, is included only with --verbose.
            output = new { ok = false, error = ex.Message, verbose = args.Contains("--verbose") ? ex.ToString() : null };
            exitCode = 1;
        }

        var json = JsonSerializer.Serialize(output, JsonStore.Options);
        var destination = Option(args, "--output");
        if (destination is not null)
        {
            // GetFullPath gives a bare file name a real parent directory, so GetDirectoryName does
            // not return an empty path.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            await File.WriteAllTextAsync(destination, json);
        }
        Console.WriteLine(json);
        return exitCode;
    }
    /// <summary>
    /// Returns the value after the first occurrence of name, or null when the name is absent or is
    /// the last argument; for example, ["--output"] yields null.
    /// </summary>
    private static string? Option(string[] args,string name){var i=Array.IndexOf(args,name);return i<0||i+1>=args.Length?null:args[i+1];}
}
