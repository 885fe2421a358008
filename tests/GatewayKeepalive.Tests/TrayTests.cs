/*
 * Drives the tray UI, notification tracker, settings dialog, login-startup task and log self-check
 * end to end against in-memory, stubbed or temp-directory backends. A Windows Forms
 * synchronization context is installed per test, so async continuations post back to the test
 * thread, and Pump runs them by spinning Application.DoEvents until a condition holds. Each test
 * owns a TempDir that is disposed afterwards. The login-startup test puts a stub directory first
 * on PATH, and the log check runs the built executable under mono with HOME and XDG_DATA_HOME
 * pointed into the temp directory.
 */
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GatewayKeepalive.Core;
using GatewayKeepalive.Tray;
using GatewayKeepalive.Tray.Ui;
using Xunit;

namespace GatewayKeepalive.Tests;

public sealed class TrayTests : IDisposable
{
    private readonly TempDir _dir = new();

    /// <summary>
    /// Without this context, awaits in the controller and forms would resume on pool threads and
    /// touch controls off the UI thread; with it they queue onto this thread and only run when Pump
    /// calls DoEvents.
    /// </summary>
    public TrayTests() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

    public void Dispose() => _dir.Dispose();

    private static void Pump(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            // Failing after 10 seconds turns a condition that never becomes true into a test
            // failure instead of a hung run.
            Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    private static void Wait(Task task)
    {
        Pump(() => task.IsCompleted);
        // GetResult rethrows a faulted task's original exception rather than wrapping it in an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// OnClick is protected, so reflection is used to raise the Click event directly without a
    /// shown window or real mouse input.
    /// </summary>
    private static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    [Fact]
    public void Tray_shows_status_notifies_a_switch_and_routes_panel_actions_to_the_controller()
    {
        var net = new MemoryBackend();
        var log = new List<string>();
        var controller = new GatewayController(net, new ScriptedProbe(), new JsonStore(_dir.Path), line => { lock (log) log.Add(line); });
        // Settings are saved with the Auto policy before the tray is built, so the controller
        // starts configured and can act on checks.
        Wait(controller.SaveSettingsAsync(Setup.Settings(ControlPolicy.Auto)));
        using var tray = new TrayApplicationContext(controller, showPanel: false);
        var balloons = new List<StatusNotification>();
        tray.ShowBalloon = balloons.Add;
        var refresh = tray.Panel.Controls.OfType<PanelChip>().Single(x => x.Text == "立即检测");
        var toggle = tray.Panel.Controls.OfType<ToggleSwitch>().Single();
        Assert.Equal(NetworkMode.Direct, tray.Panel.Status.Mode);

        Click(refresh);
        // Waiting for the chip to be enabled again as well as for the status change keeps the next
        // click from landing while the previous operation is still running.
        Pump(() => refresh.Enabled && tray.Panel.Status.SuccessCount == 1);
        Click(refresh);
        // The second manual check is expected to move the mode to Proxy, which should produce
        // exactly one balloon.
        Pump(() => refresh.Enabled && tray.Panel.Status.Mode == NetworkMode.Proxy);
        Assert.Equal("已切换到旁路由", Assert.Single(balloons).Title);

        Click(toggle);
        Pump(() => refresh.Enabled && tray.Panel.Status.Policy == ControlPolicy.Paused);
        // A fresh JsonStore rereads settings.json, which shows the paused policy was written to
        // disk and not just held in memory.
        Assert.Equal(ControlPolicy.Paused, new JsonStore(_dir.Path).Read<AppSettings>("settings.json")!.Policy);

        // Changing the first route's gateway makes the live network differ from the saved
        // settings, so resuming should only log a request to re-check and re-save, and no new
        // balloon should appear.
        net.Routes = [net.Routes[0] with { Gateway = "10.9.0.9" }];
        Click(toggle);
        Pump(() => refresh.Enabled && log.Any(x => x.Contains("请核对并重新保存设置后接管当前网络")));
        Assert.Single(balloons);
    }

    [Fact]
    public void Notification_tracker_is_silent_first_then_notifies_each_switch_and_fault_once()
    {
        var tracker = new StatusNotificationTracker();
        var network = new NetworkSnapshot(new AdapterInfo(Guid.Empty, 1, "eth", true, [], 1, "net-A"), [], DnsConfiguration.Auto, [], DateTimeOffset.Now);
        var direct = new AppStatus(NetworkMode.Direct, ControlPolicy.Auto, network, null, 0, 0, "检测正常", DateTimeOffset.Now.AddMinutes(-5));
        var proxy = direct with { Mode = NetworkMode.Proxy, LastSwitchAt = DateTimeOffset.Now };
        var fault = proxy with { Mode = NetworkMode.Degraded, Message = "旁路由健康检查失败" };

        // The first observation only sets a baseline. Later calls notify once per switch or fault
        // and stay silent while the same state repeats.
        Assert.Empty(tracker.Observe(direct));
        Assert.Equal("已切换到旁路由", Assert.Single(tracker.Observe(proxy)).Title);
        Assert.Empty(tracker.Observe(proxy));
        Assert.Equal("网络持续异常", Assert.Single(tracker.Observe(fault)).Title);
        Assert.Empty(tracker.Observe(fault));
        // The same fault on a network with a different fingerprint counts as new and is reported
        // again.
        Assert.Single(tracker.Observe(fault with { Network = network with { Adapter = network.Adapter with { NetworkFingerprint = "net-B" } } }));
        // Returning to the already reported proxy state gives nothing, but the fault after it is
        // reported again.
        Assert.Empty(tracker.Observe(proxy));
        Assert.Single(tracker.Observe(fault));
    }

    [Fact]
    public void Settings_dialog_hands_over_the_fields_and_stays_open_on_a_validation_error()
    {
        AppSettings? saved = null;
        var adapter = new MemoryBackend().Adapter;
        var adapters = Task.FromResult<IReadOnlyList<AdapterInfo>>([adapter]);
        // The save callback runs Validate itself, so a validation exception comes back through
        // SaveAsync, where the form is expected to show it rather than close.
        using var form = new SettingsForm(new AppSettings(), false, _dir.Path, () => adapters, (settings, _) =>
        {
            settings.Validate();
            saved = settings;
            return Task.CompletedTask;
        });
        Wait(form.LoadAdaptersAsync());
        var boxes = Descendants(form).OfType<TextBox>().ToList();
        // The text boxes are located by the default addresses a new AppSettings fills in. The DNS
        // box is left unedited, which is why ProxyDns keeps its default below.
        boxes.First(x => x.Text == "192.168.6.1").Text = "10.9.0.1";
        boxes.First(x => x.Text == "192.168.6.2").Text = "10.9.0.2";
        var error = form.Controls.Find("error", true).Single();

        Wait(form.SaveAsync());
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal((true, adapter.Id, "10.9.0.1", "10.9.0.2", "192.168.6.2"), (saved!.Configured, saved.AdapterId, saved.DirectGateway, saved.ProxyGateway, saved.ProxyDns));

        // DialogResult is reset so that a failed second save can't pass on the OK left over from
        // the first one.
        form.DialogResult = DialogResult.None;
        boxes.First(x => x.Text == "10.9.0.1").Text = "10.9.0.2";
        Wait(form.SaveAsync());
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Equal("主路由与旁路由不能相同。", error.Text);

        // The adapter loader throws synchronously rather than returning a faulted task, and the
        // form is still expected to show the message with its prefix.
        using var failing = new SettingsForm(new AppSettings(), false, _dir.Path, () => throw new InvalidOperationException("找不到网卡"), (_, _) => Task.CompletedTask);
        Wait(failing.LoadAdaptersAsync());
        Assert.Equal("读取网卡失败：找不到网卡", failing.Controls.Find("error", true).Single().Text);
    }

    /// <summary>
    /// Recursive pre-order walk. Controls only lists direct children, and the text boxes may sit
    /// inside nested containers.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Descendants(x)));

    [Fact]
    public void Login_startup_enables_repairs_a_stale_path_and_disables_through_schtasks()
    {
        // Five levels up from the test output directory is the stubs folder. Prepending it to PATH
        // makes a stub schtasks resolve before any real one.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // The stub writes its task XML under this directory, which is where the test reads
        // GatewayKeepalive.xml. Both variables are process-wide and stay set after the test.
        Environment.SetEnvironmentVariable("SCHTASKS_STUB_DIR", _dir.Path);
        var log = new List<string>();
        var startup = new LoginStartup(log.Add);
        var task = _dir.File("GatewayKeepalive.xml");
        var exe = Process.GetCurrentProcess().MainModule!.FileName;

        Assert.False(startup.IsEnabled);
        startup.SetEnabled(true);
        Assert.True(startup.IsEnabled);
        Assert.Contains($"<Command>\"{exe}\"</Command><Arguments>--minimized</Arguments>", File.ReadAllText(task));

        // Pointing the task at another path simulates a moved executable. RepairIfStale should
        // rewrite the current path and log the old one.
        File.WriteAllText(task, File.ReadAllText(task).Replace(exe, "/old/place/GatewayKeepalive.exe"));
        startup.RepairIfStale();
        Assert.Contains(exe, File.ReadAllText(task));
        Assert.Contains(log, x => x.Contains("/old/place/GatewayKeepalive.exe"));

        startup.SetEnabled(false);
        Assert.False(startup.IsEnabled);
        // Disabling an already removed task is expected to throw, with a message saying the task
        // wasn't found.
        Assert.Contains("找不到", Assert.Throws<InvalidOperationException>(() => startup.SetEnabled(false)).Message);
    }

    [Fact]
    public void Preview_writes_six_readable_images_of_the_panel_and_dialog()
    {
        Directory.CreateDirectory(_dir.Path);
        TrayApplicationContext.RenderPreview(_dir.Path);

        using var panel = new StatusPanelForm();
        foreach (var name in new[] { "panel-unconfigured", "panel-direct", "panel-proxy", "panel-degraded", "panel-recovery", "settings" })
        {
            using var image = Image.FromFile(_dir.File(name + ".png"));
            Assert.True(image.Height > 200, name);
            // The settings image has its own size, so only the panel images are compared against
            // the panel width.
            if (name != "settings") Assert.Equal(panel.Width, image.Width);
        }
    }

    [Fact]
    public void Logcheck_reports_the_preferred_folder_or_the_fallback_and_exits_zero()
    {
        Directory.CreateDirectory(_dir.Path);
        (int Code, string Output) LogCheck(string dataHome)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "GatewayKeepalive.exe")}\" --logcheck")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
            };
            start.EnvironmentVariables["HOME"] = _dir.Path;
            // Both HOME and XDG_DATA_HOME point into the temp directory, so the preferred folder
            // and any fallback stay under it. LC_ALL keeps the Chinese output in UTF-8.
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            start.EnvironmentVariables["LC_ALL"] = "C.UTF-8";
            using var process = Process.Start(start)!;
            // Reading all output before WaitForExit avoids a deadlock if the child fills the pipe
            // buffer before exiting.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(30000), "timed out");
            return (process.ExitCode, output);
        }
        // Parses a "name=value" line. For example, "实际目录=/tmp/x" with name "实际目录" yields "/tmp/x",
        // and Single fails if the key is missing or repeated.
        string Field(string output, string name) =>
            output.Split('\n').Single(x => x.StartsWith(name + "=")).Substring(name.Length + 1).Trim();

        var (code, output) = LogCheck(_dir.File("data"));
        Assert.Equal(0, code);
        Assert.Contains("结论=写入成功（首选目录）", output);
        Assert.Contains("可写=True", output);
        string log = Assert.Single(Directory.GetFiles(Path.Combine(_dir.File("data"), "GatewayKeepalive", "logs"), "gateway-*.log"));
        Assert.Contains("日志自检", File.ReadAllText(log, System.Text.Encoding.UTF8));

        // A regular file at the data-home path means the preferred log folder can't be created
        // beneath it, which forces the fallback.
        File.WriteAllText(_dir.File("blocked"), "");
        (code, output) = LogCheck(_dir.File("blocked"));
        // A fallback write still counts as success, so the exit code stays zero.
        Assert.Equal(0, code);
        Assert.Contains("可写=False", output);
        Assert.Contains("结论=写入成功（首选目录失败，已回退）", output);
        string actual = Field(output, "实际目录");
        Assert.NotEqual(Field(output, "首选目录"), actual);
        // The fallback folder must differ from the preferred one yet still resolve inside the temp
        // HOME.
        Assert.StartsWith(_dir.Path + Path.DirectorySeparatorChar, Path.GetFullPath(actual));
    }
}
