/*
 * Picks a mode from the arguments: offscreen preview, diagnostics, a log-write self check and help
 * each return early, before any elevation or single-instance lock. Otherwise the process
 * relaunches itself elevated when it lacks administrator rights. It then takes a per-user mutex,
 * so a second copy only signals the first to show its panel and exits, and checks that the local
 * data folder is writable. Next it builds the store, login startup, probe and controller around
 * one network backend and runs the tray message loop. Any failure during setup or shutdown is
 * logged and shown together with the data folder location.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GatewayKeepalive.Core;
using GatewayKeepalive.Windows;
using System.ComponentModel;

namespace GatewayKeepalive.Tray;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Runs before every branch because preview renders forms offscreen and other paths show
        // message boxes, and these process-wide settings only take effect before any window
        // exists.
        TryInitializeWinForms();
        if (args.Contains("--preview"))
        {
            // The folder is the token after --preview; when --preview is the last argument it
            // falls back to a preview folder beside the executable.
            int previewIndex = Array.IndexOf(args, "--preview");
            string previewOutput = previewIndex + 1 < args.Length
                ? args[previewIndex + 1]
                : Path.Combine(AppContext.BaseDirectory, "preview");
            Directory.CreateDirectory(previewOutput);
            TrayApplicationContext.RenderPreview(previewOutput);
            return 0;
        }
        // Any one of these flags hands the whole argument list to the diagnostic commands, whose
        // result becomes the exit code; Main is synchronous, so it blocks on the task.
        if (args.Any(x => x is "--diagnose" or "--dry-run" or "--probe"))
        {
            return DiagnosticCommands.RunAsync(args).GetAwaiter().GetResult();
        }
        if (args.Contains("--logcheck"))
        {
            using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
            string preferred = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayKeepalive", "logs");
            // Writes one line through the logger aimed at the preferred folder; the lines below
            // read the logger's ActiveDirectory and LastFailure to report where the line went and
            // why.
            var checkLogger = new FileLog(preferred);
            checkLogger.Write($"日志自检：用户={user.Name} 管理员={new System.Security.Principal.WindowsPrincipal(user).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)}");
            string dataDir = Path.GetDirectoryName(preferred)!;
            bool dataDirWritable = CanWrite(dataDir, out string dataDirError);
            Console.WriteLine($"程序路径={Environment.ProcessPath}");
            Console.WriteLine($"数据目录={dataDir} 可写={dataDirWritable}{(dataDirWritable ? string.Empty : " 原因=" + dataDirError)}");
            // Paths are compared fully qualified and case-insensitively. The exit code is 1 only
            // when a failure was recorded and the active directory is still the preferred one; a
            // recorded failure followed by a move elsewhere still returns 0.
            bool movedFromPreferred = !string.Equals(Path.GetFullPath(checkLogger.ActiveDirectory), Path.GetFullPath(preferred), StringComparison.OrdinalIgnoreCase);
            string conclusion = checkLogger.LastFailure is null ? "写入成功（首选目录）"
                : movedFromPreferred ? "写入成功（首选目录失败，已回退）"
                : "写入失败";
            Console.WriteLine($"首选目录={preferred}");
            Console.WriteLine($"实际目录={checkLogger.ActiveDirectory}");
            Console.WriteLine($"结论={conclusion}" + (checkLogger.LastFailure is null ? string.Empty : "；首选原因=" + checkLogger.LastFailure));
            return checkLogger.LastFailure is null || movedFromPreferred ? 0 : 1;
        }
        if (args.Contains("--help"))
        {
            MessageBox.Show("网关保活\n直接运行：托盘程序\n--minimized：仅驻留托盘\n--logcheck：检查当前身份能否写日志（控制台输出）\n--diagnose --output report.json：只读诊断\n--dry-run --adapter GUID：只生成切换计划\n--preview 目录：离屏界面预览\n控制台详细输出请使用 GatewayKeepalive.Cli。", "网关保活");
            return 0;
        }
        // Rights are checked only from here on, so the branches above run with whatever rights the
        // caller has.
        var backend = new WindowsNetworkBackend();
        if (!backend.IsAdministrator)
        {
            try
            {
                // The shell runas verb raises the elevation prompt, and the same arguments are
                // forwarded; this copy exits with 0 without waiting for the new one.
                var info = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
                // Under the dotnet host, ProcessPath names the host itself, so the app assembly
                // from the base directory must be the first argument for the elevated copy to
                // start this app.
                if (string.Equals(Path.GetFileNameWithoutExtension(Environment.ProcessPath!), "dotnet", StringComparison.OrdinalIgnoreCase))
                {
                    info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GatewayKeepalive.dll"));
                }
                foreach (var a in args) info.ArgumentList.Add(a);
                Process.Start(info);
                return 0;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // This catch handles the native error that the message reports as a cancelled
                // prompt; the process then exits with 1 rather than running without rights.
                MessageBox.Show("网关保活需要管理员权限才能修改路由和 DNS。\n本次提权被取消，程序没有启动。", "网关保活", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show($"无法以管理员权限重新启动：{ex.Message}", "网关保活", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // The user SID keys both kernel object names, so each Windows user gets one instance while
        // different users can each run their own.
        string userSid = identity.User!.Value;
        // Only applications from the same logon session can reach these kernel objects.
        using var mutex = new Mutex(true, @"Local\GatewayKeepalive-" + userSid, out bool owner);
        using var showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\GatewayKeepalive-Show-" + userSid);
        // A second launch sets the auto-reset event, which wakes the running instance's watcher
        // once and resets itself, then exits with 0.
        if (!owner)
        {
            showRequest.Set();
            return 0;
        }
        string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayKeepalive");
        var logger = new FileLog(Path.Combine(dataDirectory, "logs"));
        try
        {
            // An unwritable folder does not stop startup. It is logged, with a note when the log
            // was redirected, and the warning dialog is skipped under --minimized so autostart at
            // login stays silent.
            bool dataWritable = CanWrite(dataDirectory, out string dataError);
            logger.Write($"数据目录：{dataDirectory} 可写={dataWritable}" + (dataWritable ? string.Empty : $"（{dataError}）")
                + (string.Equals(logger.ActiveDirectory, Path.Combine(dataDirectory, "logs"), StringComparison.OrdinalIgnoreCase) ? string.Empty : " 日志改写至：" + logger.ActiveDirectory));
            if (!dataWritable && !args.Contains("--minimized"))
            {
                MessageBox.Show($"无法写入数据目录：{dataDirectory}\n原因：{dataError}\n\n最常见的原因是程序放在了低完整性（沙箱）目录里，例如 D:\\prilavel workspace 下的产物：Windows 会用低完整性令牌运行这里的 exe，于是写不进当前用户目录。\n\n处理办法：把 GatewayKeepalive.exe 复制到普通目录（例如 %LOCALAPPDATA%\\Programs\\GatewayKeepalive）后再运行，然后在设置里重新开启一次开机自启。\n\n本次日志写到：{logger.ActiveDirectory}", "网关保活", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            var store = new JsonStore(dataDirectory);
            var startup = new LoginStartup(logger.Write);
            try
            {
                // Any exception while gathering these values is logged and startup continues.
                logger.Write($"启动自检：管理员={backend.IsAdministrator} 用户={identity.Name} 登录自启={startup.IsEnabled} 进程={Environment.ProcessPath} 参数={(args.Length == 0 ? "(无)" : string.Join(' ', args))} 日志目录={logger.ActiveDirectory}");
            }
            catch (Exception ex)
            {
                logger.Write("启动自检失败：" + ex);
            }
            // Repair runs on the thread pool so it cannot delay the tray; its exceptions are
            // caught inside because nothing observes the task.
            _ = Task.Run(() =>
            {
                try { startup.RepairIfStale(); }
                catch (Exception ex) { logger.Write("校正登录自启任务失败：" + ex); }
            });
            var probe = new NetworkHealthProbe(backend.ValidateRoute);
            // Login autostart is passed as a getter and a setter, so the controller can read and
            // toggle it without owning the startup object.
            var controller = new GatewayController(backend, probe, store, logger.Write, () => startup.IsEnabled, startup.SetEnabled);
            bool showStartupPanel = !args.Contains("--minimized");
            using var app = new TrayApplicationContext(controller, showStartupPanel);
            // The handle is forced now, on the UI thread, so the thread-pool callback has a target
            // for BeginInvoke; without a handle BeginInvoke would throw.
            using var dispatcher = new Control();
            _ = dispatcher.Handle; // create HWND
            // Waits forever on the event, and with executeOnlyOnce false it re-arms after each
            // signal, so every later launch marshals ShowPanel onto the UI thread.
            var showWatcher = ThreadPool.RegisterWaitForSingleObject(showRequest, (_, _) =>
            {
                try
                {
                    if (!dispatcher.IsDisposed) dispatcher.BeginInvoke(() => ShowExisting(app));
                }
                catch (InvalidOperationException) when (dispatcher.IsDisposed || dispatcher.Disposing)
                {
                    // Exit was requested while the callback was draining.
                }
            }, null, Timeout.Infinite, false);
            // UI-thread exceptions are logged and shown instead of ending the process, which keeps
            // the tray running.
            Application.ThreadException += (_, e) =>
            {
                logger.Write("UI异常：" + e.Exception?.ToString());
                MessageBox.Show(e.Exception.Message, "网关保活", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            // The controller starts before the message loop. After the loop ends, the watcher is
            // unregistered first so no show request arrives during shutdown, and StopAsync is
            // awaited before the using scopes dispose the control and tray context.
            controller.Start();
            try { Application.Run(app); }
            finally
            {
                showWatcher.Unregister(null);
                controller.StopAsync().GetAwaiter().GetResult();
            }
            return 0;
        }
        catch (Exception ex)
        {
            // The inner catch keeps a failing logger from hiding the original error; the note adds
            // log-write trouble because the log may be where the failure lies.
            try { logger.Write("启动/退出失败：" + ex); } catch (Exception) { }
            string note = logger.LastFailure is null ? "" : $"\n日志写入问题：{logger.LastFailure}\n实际日志目录：{logger.ActiveDirectory}";
            MessageBox.Show($"程序无法继续：{ex.Message}{note}\n配置与恢复记录保留在：\n{dataDirectory}", "网关保活", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void ShowExisting(TrayApplicationContext app) => app.ShowPanel();

    /// <summary>
    /// Creates the folder, then writes and deletes a probe file; the process id in the name keeps
    /// concurrent processes off the same probe. Only I/O, access, support and security exceptions
    /// become false, with an error of type name, hex HResult and message, and any other exception
    /// propagates.
    /// </summary>
    private static bool CanWrite(string directory, out string error)
    {
        try
        {
            Directory.CreateDirectory(directory);
            string probe = Path.Combine(directory, ".write-probe-" + Environment.ProcessId);
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.Security.SecurityException)
        {
            error = $"{ex.GetType().Name} 0x{ex.HResult:X8} {ex.Message.Trim()}";
            return false;
        }
    }

    /// <summary>
    /// Each setting is tried on its own, so one that the host already fixed or cannot apply does
    /// not stop the others.
    /// </summary>
    private static void TryInitializeWinForms()
    {
        try { Application.EnableVisualStyles(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or TypeInitializationException) { /* Existing visual styles are acceptable when visual-style activation is unavailable. */ }
        try { Application.SetCompatibleTextRenderingDefault(false); }
        catch (InvalidOperationException) { /* WinForms can only accept this process-wide setting before a form is created. */ }
    }
}
