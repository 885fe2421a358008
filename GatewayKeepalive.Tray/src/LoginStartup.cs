using System.Diagnostics;
using System.Xml.Linq;

namespace GatewayKeepalive.Tray;

/// <summary>
/// Login start as a Task Scheduler logon task ("登录自启任务") run with the highest rights, because the
/// program needs administrator rights to change routes and DNS. Managed through schtasks.exe.
/// </summary>
internal sealed class LoginStartup(Action<string> log)
{
    private const string TaskName = "GatewayKeepalive";

    public bool IsEnabled => RegisteredCommand() is not null;

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            Create();
            return;
        }
        Run("/Delete", "/TN", TaskName, "/F");
        log("已删除登录自启任务");
    }

    /// <summary>Re-creates the task when it starts another exe than this one, for example after the exe was moved.</summary>
    public void RepairIfStale()
    {
        var command = RegisteredCommand();
        if (command is null)
        {
            log("登录自启任务未启用，无需校正");
            return;
        }
        if (string.Equals(Path.GetFullPath(command), Path.GetFullPath(Executable), StringComparison.OrdinalIgnoreCase))
        {
            log("登录自启任务路径正确：" + command);
            return;
        }
        log($"登录自启任务指向 {command}，改为 {Executable}");
        Create();
    }

    private static string Executable => Environment.ProcessPath!;

    private void Create()
    {
        Run("/Create", "/TN", TaskName, "/TR", $"\"{Executable}\" --minimized", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F");
        log("已创建登录自启任务：" + Executable);
    }

    /// <summary>The exe the task starts, or null when no task is registered.</summary>
    private string? RegisteredCommand()
    {
        var (exitCode, output) = Execute("/Query", "/TN", TaskName, "/XML");
        if (exitCode != 0) return null;
        var command = XDocument.Parse(output).Descendants().FirstOrDefault(x => x.Name.LocalName == "Command")?.Value;
        return string.IsNullOrWhiteSpace(command) ? null : command!.Trim().Trim('"');
    }

    private void Run(params string[] arguments)
    {
        var (exitCode, output) = Execute(arguments);
        if (exitCode != 0) throw new InvalidOperationException($"schtasks {arguments[0]} 失败（{exitCode}）：{output.Trim()}");
    }

    private static (int ExitCode, string Output) Execute(params string[] arguments)
    {
        var info = new ProcessStartInfo("schtasks")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
