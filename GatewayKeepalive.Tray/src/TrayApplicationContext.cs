/*
 * Drives the tray icon, its context menu, the status panel and an on-demand settings dialog,
 * wiring each to one controller. Menu items and panel events send controller calls through
 * RunAsync, which marks the panel busy, logs and shows failures, and keeps exceptions from
 * reaching the event handlers. Status updates flow from OnStatusChanged to Apply, which refreshes
 * the panel, the icon tooltip and the policy checkmarks, and hands notifications from the tracker
 * to ShowBalloon. RenderPreview builds the same panel and dialog types from sample statuses,
 * without a controller, and writes one PNG file per state.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using GatewayKeepalive.Core;
using GatewayKeepalive.Tray.Ui;

namespace GatewayKeepalive.Tray;

/// <summary>
/// The tray icon, its menu and the status panel around one controller. Status changes arrive from any
/// thread and are applied on the UI thread; every controller call from the UI goes through RunAsync.
/// </summary>
internal sealed class TrayApplicationContext : ApplicationContext
{
    internal readonly StatusPanelForm Panel = new();
    private readonly ITrayController _controller;
    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _autostart = new("登录时自动启动");
    /// <summary>
    /// Each policy menu item paired with its policy, so Apply can move the checkmark whenever the
    /// status changes.
    /// </summary>
    private readonly List<(ToolStripMenuItem Item, ControlPolicy Policy)> _policyItems = [];
    /// <summary>
    /// Receives every applied status and yields the notifications that status produces.
    /// </summary>
    private readonly StatusNotificationTracker _tracker = new();
    /// <summary>
    /// Its ticks only refresh the panel's clock, every 30 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 30_000 };
    /// <summary>
    /// Non-null while the settings dialog is open, so a second request activates it instead of
    /// opening another.
    /// </summary>
    private SettingsForm? _settings;

    public TrayApplicationContext(ITrayController controller, bool showPanel)
    {
        _controller = controller;
        // Creating the handle now, on the UI thread, makes InvokeRequired report correctly for
        // calls from other threads before the panel is ever shown.
        _ = Panel.Handle; // the UI-thread target that status changes are marshalled to
        // The default balloon stays visible for 5000 ms.
        ShowBalloon = notification => _icon.ShowBalloonTip(5000, notification.Title, notification.Message, notification.Icon);

        _menu.Items.Add("显示面板", null, (_, _) => ShowPanel());
        _menu.Items.Add("立即检测", null, (_, _) => _ = RunAsync(controller.RefreshAsync));
        _menu.Items.Add(new ToolStripSeparator());
        foreach (var (policy, text) in SettingsForm.Policies)
        {
            // The lambda captures this iteration's policy, so each item requests its own policy.
            var item = new ToolStripMenuItem(text, null, (_, _) => _ = RunAsync(() => controller.SetPolicyAsync(policy)));
            _policyItems.Add((item, policy));
            _menu.Items.Add(item);
        }
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("恢复原网络配置", null, (_, _) => _ = RunAsync(controller.RestoreAsync));
        _menu.Items.Add("设置…", null, (_, _) => OpenSettings());
        _menu.Items.Add("打开日志文件夹", null, (_, _) => OpenLogs());
        _autostart.Click += (_, _) =>
        {
            // The target state is the opposite of the current checkmark. The change runs on the
            // thread pool, off the UI thread.
            var enable = !_autostart.Checked;
            _ = RunAsync(() => Task.Run(() => controller.SetAutostart(enable)));
        };
        _menu.Items.Add(_autostart);
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("退出", null, (_, _) => ExitThread());
        // Re-read from the controller every time the menu opens; a failed read shows the item
        // unchecked.
        _menu.Opening += (_, _) => _autostart.Checked = AutostartEnabled();

        _icon.Icon = SystemIcons.Application; // placeholder icon
        _icon.ContextMenuStrip = _menu;
        _icon.MouseClick += (_, e) =>
        {
            // Only the left button toggles the panel; the right button opens the context menu.
            if (e.Button == MouseButtons.Left) TogglePanel();
        };
        _icon.Visible = true;

        Panel.RefreshRequested += (_, _) => _ = RunAsync(controller.RefreshAsync);
        Panel.PolicyRequested += policy => _ = RunAsync(() => controller.SetPolicyAsync(policy));
        Panel.SettingsRequested += (_, _) => OpenSettings();
        Panel.LogsRequested += (_, _) => OpenLogs();
        _clock.Tick += (_, _) => Panel.RefreshClock();
        _clock.Start();
        controller.StatusChanged += OnStatusChanged;
        // Applies the current status once after subscribing, so the panel and icon are filled in
        // before any change arrives.
        Apply(controller.Status);
        if (showPanel) ShowPanel();
    }

    /// <summary>Shows one notification; the tray balloon unless replaced.</summary>
    internal Action<StatusNotification> ShowBalloon { get; set; }

    public void ShowPanel() => Panel.ShowNearTray();

    private void TogglePanel()
    {
        if (Panel.Visible) Panel.HidePanel();
        // The click that took focus from the panel has just hidden it; it must not re-open it.
        else if (Panel.LastAutoHideAt is not { } hidden || DateTime.UtcNow - hidden > TimeSpan.FromMilliseconds(400)) ShowPanel();
    }

    private void OnStatusChanged(AppStatus status)
    {
        try
        {
            // BeginInvoke posts without waiting, so the thread raising the event is not blocked by
            // UI work.
            if (Panel.InvokeRequired) Panel.BeginInvoke(new Action(() => Apply(status)));
            else Apply(status);
        }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException)
        {
            // The panel is gone: the program is exiting.
        }
    }

    private void Apply(AppStatus status)
    {
        // Guards updates that were posted before the panel was disposed and run afterwards.
        if (Panel.IsDisposed) return;
        Panel.ApplyStatus(status);
        // The tooltip combines the path name and the status message, clipped to 63 characters.
        _icon.Text = UiTheme.Clip($"网关保活 · {PathName(status)} · {status.Message}", 63);
        foreach (var (item, policy) in _policyItems) item.Checked = status.Policy == policy;
        // The tracker sees every status even when notifications are off; only showing the balloon
        // depends on the setting.
        foreach (var notification in _tracker.Observe(status))
            if (_controller.Settings.Notifications) ShowBalloon(notification);
    }

    /// <summary>
    /// ActivePath decides the name when it is Proxy, Direct or Initializing; any other value falls
    /// back to Mode, giving either disconnected or an external network.
    /// </summary>
    private static string PathName(AppStatus status) => status.ActivePath switch
    {
        NetworkMode.Proxy => "旁路由",
        NetworkMode.Direct => "主路由",
        NetworkMode.Initializing => "尚未配置",
        _ => status.Mode == NetworkMode.Disconnected ? "未连接" : "外部网络",
    };

    /// <summary>
    /// Callers discard the returned task, so every exception is caught here. It is appended to the
    /// log and shown as a notice on the panel.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        Panel.SetBusy(true);
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            _controller.AppendLog("界面操作失败：" + exception);
            Panel.ShowNotice(exception.Message, true);
        }
        finally
        {
            Panel.SetBusy(false);
        }
    }

    private bool AutostartEnabled()
    {
        // A failed read counts as disabled.
        try { return _controller.AutostartEnabled; }
        catch (Exception) { return false; } // the controller has logged it
    }

    private void OpenSettings()
    {
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }
        var autostart = AutostartEnabled();
        _settings = new SettingsForm(_controller.Settings, autostart, _controller.DataDirectory, _controller.ListAdaptersAsync,
            async (settings, enable) =>
            {
                await _controller.SaveSettingsAsync(settings);
                // Autostart is written only when the dialog's choice differs from the value read
                // when the dialog opened.
                if (enable != autostart) await Task.Run(() => _controller.SetAutostart(enable));
            });
        // Auto-hide is off while the modal dialog has focus, so the panel stays open. The finally
        // block restores it and releases the dialog even if ShowDialog throws.
        Panel.AllowAutoHide = false;
        try { _settings.ShowDialog(); }
        finally
        {
            Panel.AllowAutoHide = true;
            _settings.Dispose();
            _settings = null;
        }
    }

    private void OpenLogs()
    {
        try
        {
            var logs = Path.Combine(_controller.DataDirectory, "logs");
            // Creating the folder first lets Explorer open it even before any log has been
            // written.
            Directory.CreateDirectory(logs);
            Process.Start(new ProcessStartInfo(logs) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _controller.AppendLog("打开日志文件夹失败：" + exception);
            Panel.ShowNotice("无法打开日志文件夹：" + exception.Message, true);
        }
    }

    protected override void ExitThreadCore()
    {
        // Hiding the icon before the message loop ends keeps a stale icon from lingering in the
        // tray.
        _icon.Visible = false;
        base.ExitThreadCore();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unsubscribing first stops controller events from reaching disposed controls.
            _controller.StatusChanged -= OnStatusChanged;
            _clock.Dispose();
            _icon.Visible = false;
            _icon.Dispose();
            _menu.Dispose();
            Panel.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Renders the panel in its main states and the settings dialog offscreen, from sample values, one PNG each.</summary>
    public static void RenderPreview(string directory)
    {
        var settings = new AppSettings();
        // The sample route's interface index, 12, matches the adapter index, so the samples
        // describe one consistent adapter.
        var adapter = new AdapterInfo(new Guid("0f6f2d4e-7c1a-4e0b-9a51-3d2f6c8b1a20"), 12, "以太网", true, [new Ipv4Address("192.168.6.100", 24)], 25, "preview");
        NetworkSnapshot Network(string gateway, string dns) =>
            new(adapter, [new RouteEntry(gateway, 0, 1, 12)], new DnsConfiguration(false, [dns], []), [dns], DateTimeOffset.Now);
        HealthReport Health(bool proxy) => new(
        [
            new ProbeResult("旁路由 TCP", true, 3, $"已连接 {settings.ProxyGateway}:{settings.SocksPort}"),
            new ProbeResult("旁路由 DNS", true, 21, "1/1 个目标已解析"),
            new ProbeResult("旁路由 SOCKS5", proxy, proxy ? 148 : 2500, proxy ? "1/1 个目标可经 SOCKS5 连接" : "0/1 个目标可经 SOCKS5 连接；www.google.com：超时（2500 ms）"),
            new ProbeResult("当前出口", true, 37, "1/1 个目标可达"),
        ], proxy, true, DateTimeOffset.Now);
        var switchedAt = DateTimeOffset.Now.AddMinutes(-12);
        var direct = new AppStatus(NetworkMode.Direct, ControlPolicy.Auto, Network(settings.DirectGateway, settings.DirectGateway), Health(true), 2, 0, "检测正常")
            { ActivePath = NetworkMode.Direct };
        var proxy = new AppStatus(NetworkMode.Proxy, ControlPolicy.Auto, Network(settings.ProxyGateway, settings.ProxyDns), Health(true), 0, 0, "检测正常", switchedAt)
            { ActivePath = NetworkMode.Proxy, LastEvent = "已切换旁路由并验证出口", LastEventAt = switchedAt };
        // The record with-expression copies the proxy status and changes only the listed members.
        var degraded = proxy with { Mode = NetworkMode.Degraded, Health = Health(false), FailureCount = 2, Message = "旁路由健康检查失败，当前出口仍可达" };
        var recovery = proxy with
        {
            Mode = NetworkMode.RecoveryRequired, Policy = ControlPolicy.Paused, Health = null,
            Message = "发现未完成切换，请点击恢复处理；自动写入已停止。", LastEvent = "发现未完成切换，请点击恢复处理；自动写入已停止。", LastEventAt = DateTimeOffset.Now,
        };
        (string File, AppStatus Status, bool Expanded)[] panels =
        [
            ("panel-unconfigured.png", AppStatus.Initial, false), ("panel-direct.png", direct, false), ("panel-proxy.png", proxy, true),
            ("panel-degraded.png", degraded, false), ("panel-recovery.png", recovery, false),
        ];
        foreach (var (file, status, expanded) in panels)
        {
            using var panel = new StatusPanelForm { AllowAutoHide = false };
            panel.ApplyStatus(status);
            panel.SetDiagnosticsExpanded(expanded);
            Snapshot(panel, Path.Combine(directory, file));
        }
        // The adapter list returns only the sample adapter, and the save callback does nothing.
        using var form = new SettingsForm(settings with { Configured = true, AdapterId = adapter.Id }, true,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GatewayKeepalive"),
            () => Task.FromResult<IReadOnlyList<AdapterInfo>>([adapter]), (_, _) => Task.CompletedTask);
        Snapshot(form, Path.Combine(directory, "settings.png"));
    }

    private static void Snapshot(Form form, string path)
    {
        form.StartPosition = FormStartPosition.Manual;
        // Placing the form far off-screen keeps it out of view while it is shown and painted.
        form.Location = new Point(-32000, -32000);
        form.ShowInTaskbar = false;
        form.Show();
        // Pumps pending messages so layout and painting finish before the capture.
        Application.DoEvents();
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        // Mono's DrawToBitmap paints the form but not its children.
        var client = form.PointToScreen(Point.Empty);
        using (var graphics = Graphics.FromImage(bitmap))
            PaintChildren(form, graphics, new Point(client.X - form.Left, client.Y - form.Top));
        bitmap.Save(path, ImageFormat.Png);
        form.Hide();
    }

    private static void PaintChildren(Control parent, Graphics graphics, Point origin)
    {
        var clip = graphics.Clip;
        graphics.IntersectClip(new Rectangle(origin, parent.ClientSize));
        // Controls are drawn in reverse collection order, so the first control in the collection,
        // the topmost one, is painted last and ends up on top. Each child is clipped to its
        // parent's client area, and the recursion then draws the child's own children.
        foreach (var child in parent.Controls.Cast<Control>().Reverse())
        {
            if (!child.Visible || child.Width <= 0 || child.Height <= 0) continue;
            var at = new Point(origin.X + child.Left, origin.Y + child.Top);
            using (var image = new Bitmap(child.Width, child.Height))
            {
                child.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                graphics.DrawImage(image, at);
            }
            PaintChildren(child, graphics, at);
        }
        // Restores the caller's clip, so sibling controls are not clipped to this control's area.
        graphics.Clip = clip;
    }
}
