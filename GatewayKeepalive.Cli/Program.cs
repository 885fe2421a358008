using GatewayKeepalive.Windows;

namespace GatewayKeepalive.Cli;

/// <summary>Console front end of the diagnostic commands (--diagnose, --dry-run, --probe).</summary>
internal static class Program
{
    private static Task<int> Main(string[] args) => DiagnosticCommands.RunAsync(args);
}
