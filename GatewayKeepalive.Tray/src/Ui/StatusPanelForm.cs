/*
 * Shows a borderless tray popup for one AppStatus snapshot: the active network path, the
 * auto-keepalive policy, outbound and proxy health, an optional failure banner and a collapsible
 * list of diagnostics. The owner pushes state in through ApplyStatus, ShowNotice and SetBusy. Each
 * of these updates fields, then Relayout recomputes child bounds and the fixed form height, and
 * OnPaint redraws all text, metrics and separators from _status and _notice. User actions are not
 * handled here; they are raised as events for the owner to act on. The panel hides rather than
 * closes on deactivation, Escape or a user close, and it can be dragged by its header strip.
 */
using GatewayKeepalive.Core;

namespace GatewayKeepalive.Tray.Ui;

internal sealed class StatusPanelForm : FramelessForm
{
    /// <summary>
    /// Design* values are layout units at base size and are always passed through UiTheme.S before
    /// use, so moving one constant shifts only the element that reads it.
    /// </summary>
    private const int DesignWidth = 390;
    private const int DesignPad = 18;
    private const int DesignHeaderTop = 10;
    private const int DesignHeaderHeight = 22;
    private const int DesignHeroTop = 38;
    private const int DesignPolicyTop = 146;
    private const int DesignInfoTop = 202;
    /// <summary>
    /// The banner sits at 280 and is 30 units tall, ending at 310, so diagnostics move from 278
    /// down to 318 whenever FailureSummary returns text.
    /// </summary>
    private const int DesignFailureTop = 280;
    private const int DesignDiagnosticsTop = 278;
    private const int DesignDiagnosticsWithFailureTop = 318;
    private const int DesignDetailRowHeight = 30;
    private const int DesignActionHeight = 30;
    private readonly ToggleSwitch _autoToggle;
    private readonly DisclosureButton _diagnosticsToggle;
    /// <summary>
    /// Position in this list is meaningful: index 0 is the check/setup chip, 1 is settings and 2 is
    /// logs, and UpdateConfigurationState and Relayout address them by index.
    /// </summary>
    private readonly List<PanelChip> _actionButtons = [];
    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// Recomputed by Relayout and read by OnMouseDown; only presses inside this strip start a drag.
    /// </summary>
    private Rectangle _headerDragBounds;
    private AppStatus _status = AppStatus.Initial;
    /// <summary>
    /// When set, this takes priority over every status-derived failure message, and the next
    /// ApplyStatus clears it.
    /// </summary>
    private string? _notice;
    private bool _noticeIsError;
    private bool _busy;
    /// <summary>
    /// True between a header press and its release, so OnDeactivate does not hide the panel
    /// mid-drag.
    /// </summary>
    private bool _dragging;
    private bool _diagnosticsExpanded;
    private int _actionTop;
    /// <summary>
    /// Cursor position relative to the form's top-left corner at the moment the drag began.
    /// </summary>
    private Point _dragOffset;

    public StatusPanelForm()
    {
        Text = "网关保活";
        TopMost = true;
        KeyPreview = true;
        // Automatic scaling is off; every size comes from UiTheme.S in Relayout and the draw
        // methods.
        AutoScaleMode = AutoScaleMode.None;

        _autoToggle = new ToggleSwitch { AccessibleName = "自动保活", TabStop = true };
        // Only Auto or Paused can be requested from the panel. _status is not changed here; the
        // switch reflects a new policy once the owner calls ApplyStatus.
        _autoToggle.UserToggled += (_, _) => PolicyRequested?.Invoke(_autoToggle.Checked
            ? ControlPolicy.Auto
            : ControlPolicy.Paused);
        _toolTip.SetToolTip(_autoToggle, "启用或暂停自动切换；手动固定请在托盘右键菜单选择");
        Controls.Add(_autoToggle);

        _diagnosticsToggle = new DisclosureButton { Text = "诊断详情" };
        // Flips the local flag and relayouts with the bottom edge kept in place, so the panel
        // grows or shrinks upward, then pulls it back on screen if it spilled off.
        _diagnosticsToggle.Toggled += (_, _) =>
        {
            _diagnosticsExpanded = !_diagnosticsExpanded;
            _diagnosticsToggle.Expanded = _diagnosticsExpanded;
            Relayout(keepBottom: Visible);
            EnsureVisibleOnScreen();
            Invalidate();
        };
        _toolTip.SetToolTip(_diagnosticsToggle, "展开或收起 TCP、DNS、SOCKS5 和出口检查详情");
        Controls.Add(_diagnosticsToggle);

        // While unconfigured, this chip is relabelled as a setup action in
        // UpdateConfigurationState and opens settings instead of requesting a refresh.
        AddAction("立即检测", true, () =>
        {
            if (IsUnconfigured())
            {
                SettingsRequested?.Invoke(this, EventArgs.Empty);
                return;
            }
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }, "立即执行一次网络检查");
        AddAction("设置", false, () => SettingsRequested?.Invoke(this, EventArgs.Empty), "打开连接、规则和检测设置");
        AddAction("日志", false, () => LogsRequested?.Invoke(this, EventArgs.Empty), "打开日志文件夹");
        ApplyStatus(AppStatus.Initial);
        Relayout();
    }

    /// <summary>
    /// When false, losing focus leaves the panel open; Escape and a user close still hide it.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public bool AllowAutoHide { get; set; } = true;
    public event EventHandler? RefreshRequested, SettingsRequested, LogsRequested;
    public event Action<ControlPolicy>? PolicyRequested;
    /// <summary>
    /// UTC time of the most recent hide through HidePanel, whatever the trigger, not only
    /// auto-hides.
    /// </summary>
    public DateTime? LastAutoHideAt { get; private set; }
    public AppStatus Status => _status;

    /// <summary>
    /// The emphasized chip is bold and filled, and the others are ghosts; call order fixes each
    /// chip's index in _actionButtons.
    /// </summary>
    private void AddAction(string text, bool emphasized, Action click, string toolTip)
    {
        var button = new PanelChip
        {
            Text = text,
            Font = emphasized ? UiTheme.BodyBold : UiTheme.Body,
            Emphasized = emphasized,
            Ghost = !emphasized,
            AccessibleName = text
        };
        button.Click += (_, _) => click();
        _toolTip.SetToolTip(button, toolTip);
        _actionButtons.Add(button);
        Controls.Add(button);
    }

    /// <summary>
    /// A null status falls back to AppStatus.Initial. Any notice is cleared, so a notice lasts only
    /// until the next status arrives. Only ControlPolicy.Auto turns the switch on; Paused and both
    /// forced policies show it off.
    /// </summary>
    public void ApplyStatus(AppStatus status)
    {
        _status = status ?? AppStatus.Initial;
        _notice = null;
        _noticeIsError = false;
        _autoToggle.Checked = _status.Policy == ControlPolicy.Auto;
        _diagnosticsToggle.Summary = DiagnosticsSummary();
        UpdateConfigurationState();
        Relayout(keepBottom: Visible);
        Invalidate();
    }

    /// <summary>
    /// A blank message clears the notice. Because FailureSummary checks _notice first, a notice
    /// replaces any status message in the banner, and the relayout is needed because the banner's
    /// presence moves diagnostics down.
    /// </summary>
    public void ShowNotice(string message, bool isError)
    {
        _notice = string.IsNullOrWhiteSpace(message) ? null : message;
        _noticeIsError = isError;
        Relayout(keepBottom: Visible);
        EnsureVisibleOnScreen();
        Invalidate();
    }

    /// <summary>
    /// Disables the action chips and the policy switch while busy; the diagnostics toggle stays
    /// usable and depends only on configuration. When unconfigured, the switch stays disabled even
    /// after busy ends.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _busy = busy;
        _autoToggle.Enabled = !busy && !IsUnconfigured();
        _diagnosticsToggle.Enabled = !IsUnconfigured();
        foreach (var button in _actionButtons) button.Enabled = !busy;
        Invalidate();
    }

    /// <summary>
    /// Repaints only the band from DesignInfoTop 84 units down, which is 202 to 286 and covers the
    /// relative-time lines at 237 and 255; nothing is done while hidden.
    /// </summary>
    public void RefreshClock()
    {
        if (!Visible) return;
        Invalidate(new Rectangle(0, UiTheme.S(this, DesignInfoTop), ClientSize.Width, UiTheme.S(this, 84)));
    }

    /// <summary>
    /// Uses the screen under the cursor. Relayout runs first so Width and Height are final before
    /// the bottom-right position is worked out.
    /// </summary>
    public void ShowNearTray()
    {
        var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        Relayout();
        var pad = UiTheme.S(this, DesignHeaderTop);
        var left = workArea.Right - Width - pad;
        var top = workArea.Bottom - Height - pad;

        // If the panel is larger than the work area, it is pinned to the left and top inset
        // instead of going off screen.
        if (left < workArea.Left + pad) left = workArea.Left + pad;
        if (top < workArea.Top + pad) top = workArea.Top + pad;
        Location = new Point(left, top);

        Show();
        // Turning TopMost off and on again after Show re-applies the topmost state to the
        // now-visible window.
        TopMost = false;
        TopMost = true;
        Activate();
        BringToFront();
        Invalidate();
    }

    /// <summary>
    /// Returns early when already hidden, so LastAutoHideAt records only real hides.
    /// </summary>
    public void HidePanel()
    {
        if (!Visible) return;
        Hide();
        LastAutoHideAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Hides when focus moves elsewhere, except during a header drag or when AllowAutoHide is
    /// false.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (AllowAutoHide && Visible && !_dragging) HidePanel();
    }

    protected override void OnEscapePressed() => HidePanel();

    /// <summary>
    /// A user close only hides the panel so it can be reopened from the tray; other close reasons,
    /// such as application exit, go through to the base handler.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            HidePanel();
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Layout runs again once a window handle exists.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Relayout();
    }

    /// <summary>
    /// Computes all child bounds and the form height. For example, with no banner and diagnostics
    /// collapsed: diagnostics at 278, actions at 278+32+8 = 318, height 318+30+10 = 358 units. With
    /// a banner and four expanded rows: actions at 318+32+4×30+6 = 476, height 516.
    /// </summary>
    private void Relayout(bool keepBottom = false)
    {
        // Captured before the size changes so keepBottom can restore the old bottom edge
        // afterwards.
        var previousBottom = Bottom;
        var width = UiTheme.S(this, DesignWidth);
        var pad = UiTheme.S(this, DesignPad);
        var content = width - pad * 2;
        _headerDragBounds = new Rectangle(pad, UiTheme.S(this, DesignHeaderTop), content, UiTheme.S(this, DesignHeaderHeight));
        // The switch is fixed at 155 units, right-aligned and 42×22, level with the policy row
        // drawn by DrawAutoPolicy.
        _autoToggle.Bounds = new Rectangle(width - pad - UiTheme.S(this, 42), UiTheme.S(this, 155), UiTheme.S(this, 42), UiTheme.S(this, 22));
        var diagnosticsTop = FailureSummary() is null ? UiTheme.S(this, DesignDiagnosticsTop) : UiTheme.S(this, DesignDiagnosticsWithFailureTop);
        _diagnosticsToggle.Bounds = new Rectangle(pad, diagnosticsTop, content, UiTheme.S(this, 26));
        _diagnosticsToggle.Summary = DiagnosticsSummary();
        // Expanded diagnostics reserve 1 to 4 rows: no health or no checks still gets one row for
        // the empty message, and more than four checks are capped to match Take(4) in
        // DrawDiagnostics.
        var rowCount = _diagnosticsExpanded ? Math.Clamp(_status.Health?.Checks.Length ?? 1, 1, 4) : 0;
        _actionTop = diagnosticsTop + UiTheme.S(this, 32) + rowCount * UiTheme.S(this, DesignDetailRowHeight) + (_diagnosticsExpanded ? UiTheme.S(this, 6) : UiTheme.S(this, 8));
        var gap = UiTheme.S(this, 8);
        // Three equal chips with two gaps: content 390-36 = 354, so each is (354-16)/3 = 112 units
        // wide.
        var chipWidth = (content - gap * 2) / 3;
        for (var i = 0; i < _actionButtons.Count; i++)
        {
            // While unconfigured, the first chip spans the full width and the other two get zero
            // width, alongside being hidden by UpdateConfigurationState.
            _actionButtons[i].Bounds = IsUnconfigured()
                ? new Rectangle(pad, _actionTop, i == 0 ? content : 0, UiTheme.S(this, DesignActionHeight))
                : new Rectangle(pad + i * (chipWidth + gap), _actionTop, chipWidth, UiTheme.S(this, DesignActionHeight));
        }

        var height = _actionTop + UiTheme.S(this, DesignActionHeight) + UiTheme.S(this, DesignHeaderTop);
        ClientSize = new Size(width, height);
        // Equal minimum and maximum sizes lock the form to the computed size so it cannot be
        // resized.
        MinimumSize = new Size(width, height);
        MaximumSize = new Size(width, height);
        // Keeps the bottom edge where it was, so height changes extend the panel upward from its
        // tray position.
        if (keepBottom && Visible) Top = previousBottom - Height;
        Invalidate();
    }

    /// <summary>
    /// True only before any network has been chosen while the mode is still Initializing; many
    /// labels, enabled states and layouts branch on this.
    /// </summary>
    private bool IsUnconfigured() =>
        _status.Network is null && _status.Mode == NetworkMode.Initializing;

    /// <summary>
    /// Relabels the first chip, hides settings and logs, and disables the switch and diagnostics
    /// until configured. The switch also honours _busy so it agrees with SetBusy.
    /// </summary>
    private void UpdateConfigurationState()
    {
        var unconfigured = IsUnconfigured();
        _actionButtons[0].Text = unconfigured ? "开始设置" : "立即检测";
        _actionButtons[1].Visible = !unconfigured;
        _actionButtons[2].Visible = !unconfigured;
        _autoToggle.Enabled = !unconfigured && !_busy;
        _diagnosticsToggle.Enabled = !unconfigured;
    }

    /// <summary>
    /// Clamps the panel into the current screen's work area. Math.Max keeps the clamp's upper bound
    /// at or above the lower bound when the panel is larger than the area, since Math.Clamp throws
    /// if min exceeds max.
    /// </summary>
    private void EnsureVisibleOnScreen()
    {
        if (!Visible) return;
        var area = Screen.FromControl(this).WorkingArea;
        var left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        var top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
        Location = new Point(left, top);
    }

    /// <summary>
    /// Sections are drawn top to bottom at fixed offsets; checks becomes an empty array when no
    /// health result exists yet.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        UiTheme.Configure(g);
        var pad = UiTheme.S(this, DesignPad);
        var checks = _status.Health?.Checks ?? [];

        DrawHeader(g, pad, ClientSize.Width);
        DrawActualPath(g, pad, ClientSize.Width);
        DrawAutoPolicy(g, pad, ClientSize.Width);
        DrawStatusSummary(g, pad, ClientSize.Width, checks);
        DrawFailure(g, pad, ClientSize.Width);
        if (_diagnosticsExpanded) DrawDiagnostics(g, pad, ClientSize.Width, checks);
    }

    /// <summary>
    /// The title sits on the left, and a coloured dot with status text is right-aligned in a
    /// 100-unit box; the text starts 12 units after the dot.
    /// </summary>
    private void DrawHeader(Graphics graphics, int pad, int width)
    {
        UiTheme.DrawText(graphics, "网关保活", UiTheme.PanelTitle, UiTheme.Text, new Rectangle(pad, UiTheme.S(this, DesignHeaderTop), UiTheme.S(this, 150), UiTheme.S(this, DesignHeaderHeight)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        var (status, color) = InternetStatus();
        var statusWidth = UiTheme.S(this, 100);
        var dotSize = UiTheme.S(this, 6);
        var statusLeft = width - pad - statusWidth;
        var centerY = UiTheme.S(this, DesignHeaderTop) + UiTheme.S(this, DesignHeaderHeight) / 2;
        using (var dot = new SolidBrush(color))
        {
            graphics.FillEllipse(dot, statusLeft, centerY - dotSize / 2, dotSize, dotSize);
            UiTheme.DrawText(graphics, status, UiTheme.Small, color, new Rectangle(statusLeft + UiTheme.S(this, 12), UiTheme.S(this, DesignHeaderTop), statusWidth - UiTheme.S(this, 12), UiTheme.S(this, DesignHeaderHeight)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// DNS shown comes from effective DNS servers first, then the automatic label, then the
    /// configured server list, and is "--" with no network.
    /// </summary>
    private void DrawActualPath(Graphics graphics, int pad, int width)
    {
        var displayMode = ActivePath();
        var network = _status.Network;
        var gateway = network?.Gateway ?? "--";
        var dns = network is null
            ? "--"
            : network.EffectiveDns.Length > 0
                ? string.Join(", ", network.EffectiveDns)
                : network.Dns.Automatic ? "自动获取" : string.Join(", ", network.Dns.Servers);

        UiTheme.DrawText(graphics, "当前连接", UiTheme.Small, UiTheme.Muted, new Rectangle(pad, UiTheme.S(this, DesignHeroTop), UiTheme.S(this, 180), UiTheme.S(this, 13)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        var title = ActivePathName(displayMode);
        // Colour follows the resolved display mode: warning while switching, muted when
        // initializing or disconnected, danger when recovery is needed.
        var titleColor = displayMode switch
        {
            NetworkMode.Switching => UiTheme.Warning,
            NetworkMode.Initializing or NetworkMode.Disconnected => UiTheme.Muted,
            NetworkMode.RecoveryRequired => UiTheme.Danger,
            _ => UiTheme.Text
        };
        UiTheme.DrawText(graphics, title, UiTheme.Hero, titleColor, new Rectangle(pad, UiTheme.S(this, 52), UiTheme.S(this, 210), UiTheme.S(this, 37)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        var gatewayY = UiTheme.S(this, 90);
        UiTheme.DrawText(graphics, "网关", UiTheme.Small, UiTheme.Faint, new Rectangle(pad, gatewayY, UiTheme.S(this, 30), UiTheme.S(this, 17)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        UiTheme.DrawText(graphics, gateway, UiTheme.BodyBold, UiTheme.Text, new Rectangle(pad + UiTheme.S(this, 32), gatewayY, UiTheme.S(this, 132), UiTheme.S(this, 17)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        UiTheme.DrawText(graphics, "DNS " + UiTheme.Clip(dns, 23), UiTheme.Small, UiTheme.Muted, new Rectangle(width - pad - UiTheme.S(this, 155), gatewayY, UiTheme.S(this, 155), UiTheme.S(this, 17)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);

        var pathY = UiTheme.S(this, 110);
        // Before configuration, a setup hint replaces the path line but the separator is still
        // drawn.
        if (IsUnconfigured())
        {
            UiTheme.DrawText(graphics, "先选择网卡和网关，再启用自动保活", UiTheme.Small, UiTheme.Muted, new Rectangle(pad, pathY, width - pad * 2, UiTheme.S(this, 18)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            DrawSeparator(graphics, UiTheme.S(this, 134), pad, width - pad);
            return;
        }
        // The path row is laid out left to right by advancing textX: a 52-unit label, a 17-unit
        // chevron, a 66-unit route, another chevron, then the rest of the width for the internet
        // label.
        var textX = pad;
        UiTheme.DrawText(graphics, "此电脑", UiTheme.Small, UiTheme.Muted, new Rectangle(textX, pathY, UiTheme.S(this, 48), UiTheme.S(this, 18)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        textX += UiTheme.S(this, 52);
        DrawChevron(graphics, textX, pathY);
        textX += UiTheme.S(this, 17);
        var routeText = displayMode switch
        {
            NetworkMode.Proxy => "旁路由",
            NetworkMode.Direct => "主路由",
            NetworkMode.ExternalConfiguration => "外部路由",
            NetworkMode.Switching => "切换中",
            NetworkMode.Disconnected => "未连接",
            NetworkMode.Initializing => "等待接管",
            _ => "当前路由"
        };
        // Only a confirmed proxy or direct route gets the accent colour; every other mode is
        // muted.
        var routeColor = displayMode is NetworkMode.Proxy or NetworkMode.Direct
            ? UiTheme.Accent
            : UiTheme.Muted;
        UiTheme.DrawText(graphics, routeText, UiTheme.SmallBold, routeColor, new Rectangle(textX, pathY, UiTheme.S(this, 62), UiTheme.S(this, 18)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        textX += UiTheme.S(this, 66);
        DrawChevron(graphics, textX, pathY);
        textX += UiTheme.S(this, 17);
        UiTheme.DrawText(graphics, "互联网", UiTheme.SmallBold, UiTheme.InternetColor(_status.Health), new Rectangle(textX, pathY, width - pad - textX, UiTheme.S(this, 18)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        DrawSeparator(graphics, UiTheme.S(this, 134), pad, width - pad);
    }

    /// <summary>
    /// The hint leaves 155 units on the right; the state box ends at width-pad-132+82 =
    /// width-pad-50, leaving room for the 42-unit switch beside it.
    /// </summary>
    private void DrawAutoPolicy(Graphics graphics, int pad, int width)
    {
        var top = UiTheme.S(this, DesignPolicyTop);
        UiTheme.DrawText(graphics, "自动保活", UiTheme.BodyBold, UiTheme.Text, new Rectangle(pad, top, UiTheme.S(this, 86), UiTheme.S(this, 20)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        UiTheme.DrawText(graphics, PolicyHint(), UiTheme.Small, UiTheme.Muted, new Rectangle(pad, top + UiTheme.S(this, 19), width - pad * 2 - UiTheme.S(this, 155), UiTheme.S(this, 17)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        var state = PolicyStateText();
        var stateColor = _status.Policy == ControlPolicy.Auto
            ? UiTheme.Accent
            : _status.Policy == ControlPolicy.Paused
                ? UiTheme.Muted
                : UiTheme.Text;
        UiTheme.DrawText(graphics, state, UiTheme.Small, stateColor, new Rectangle(width - pad - UiTheme.S(this, 132), top + UiTheme.S(this, 8), UiTheme.S(this, 82), UiTheme.S(this, 22)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);

        DrawSeparator(graphics, UiTheme.S(this, 191), pad, width - pad);
    }

    private void DrawStatusSummary(Graphics graphics, int pad, int width, ProbeResult[] checks)
    {
        var top = UiTheme.S(this, DesignInfoTop);
        if (IsUnconfigured())
        {
            UiTheme.DrawText(graphics, "配置完成后，这里会显示当前出口和旁路由状态。", UiTheme.Small, UiTheme.Muted, new Rectangle(pad, top + UiTheme.S(this, 8), width - pad * 2, UiTheme.S(this, 18)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            UiTheme.DrawText(graphics, "保存设置后才会开始检测。", UiTheme.Small, UiTheme.Faint, new Rectangle(pad, top + UiTheme.S(this, 28), width - pad * 2, UiTheme.S(this, 17)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            return;
        }
        // Latency is taken from the check whose name exactly matches the outbound label; without
        // it only the reachable text is shown.
        var outbound = checks.FirstOrDefault(check => check.Name == "当前出口");
        var outboundText = _status.Health is null
            ? "等待检测"
            : _status.Health.InternetHealthy ? outbound is null ? "可达" : $"可达 · {outbound.ElapsedMs} ms" : "不可达";
        var outboundColor = UiTheme.InternetColor(_status.Health);
        // The two metrics split the row at width/2 with a 6-unit gap on each side of the middle.
        DrawMetric(graphics, pad, top, width / 2 - pad - UiTheme.S(this, 6), "当前出口", outboundText, outboundColor);

        var proxyText = _status.Health is null ? "等待检测" : _status.Health.ProxyHealthy ? "可用" : "不可用";
        var proxyColor = _status.Health is null ? UiTheme.Paused : _status.Health.ProxyHealthy ? UiTheme.Healthy : UiTheme.Warning;
        DrawMetric(graphics, width / 2 + UiTheme.S(this, 6), top, width / 2 - pad - UiTheme.S(this, 6), "旁路由状态", proxyText, proxyColor);

        var switchText = $"上次切换 {UiTheme.Elapsed(_status.LastSwitchAt)}  ·  成功 {_status.SuccessCount}  ·  失败 {_status.FailureCount}";
        UiTheme.DrawText(graphics, switchText, UiTheme.Small, UiTheme.Faint, new Rectangle(pad, UiTheme.S(this, 237), width - pad * 2, UiTheme.S(this, 16)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

        // A blank event gets a placeholder; a timestamp, when present, is prefixed in local time.
        var eventText = string.IsNullOrWhiteSpace(_status.LastEvent) ? "尚无切换或恢复事件" : _status.LastEvent;
        if (_status.LastEventAt is { } eventAt)
        {
            eventText = $"{UiTheme.LocalTime(eventAt)}  ·  {eventText}";
        }
        UiTheme.DrawText(graphics, UiTheme.Clip(eventText, 58), UiTheme.Small, UiTheme.Muted, new Rectangle(pad, UiTheme.S(this, 255), width - pad * 2, UiTheme.S(this, 17)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Drawn at the fixed banner top only when FailureSummary returns text, which is the same
    /// condition Relayout uses to push diagnostics down. An error notice, or a Disconnected or
    /// RecoveryRequired mode, uses the danger colour; anything else uses the warning colour.
    /// </summary>
    private void DrawFailure(Graphics graphics, int pad, int width)
    {
        var message = FailureSummary();
        if (message is null)
        {
            return;
        }
        var top = UiTheme.S(this, DesignFailureTop);
        var isError = _noticeIsError
            || _status.Mode is NetworkMode.Disconnected or NetworkMode.RecoveryRequired;
        var color = isError ? UiTheme.Danger : UiTheme.Warning;
        var banner = new Rectangle(pad, top, width - pad * 2, UiTheme.S(this, 30));
        UiTheme.FillRounded(graphics, banner, UiTheme.S(this, 7), UiTheme.WithAlpha(color, 18));
        UiTheme.StrokeRounded(graphics, banner, UiTheme.S(this, 7), UiTheme.WithAlpha(color, 72), UiTheme.SF(this, 1));
        var indicator = UiTheme.S(this, 5);
        using var indicatorBrush = new SolidBrush(color);
        graphics.FillEllipse(indicatorBrush, banner.X + UiTheme.S(this, 9), banner.Y + banner.Height / 2 - indicator / 2, indicator, indicator);
        UiTheme.DrawText(graphics, UiTheme.Clip(message, 78), UiTheme.Small, color, new Rectangle(banner.X + UiTheme.S(this, 21), banner.Y, banner.Width - UiTheme.S(this, 29), banner.Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void DrawDiagnostics(Graphics graphics, int pad, int width, ProbeResult[] checks)
    {
        // Rows start just below the disclosure button, whose position Relayout has already set.
        var start = _diagnosticsToggle.Bottom + UiTheme.S(this, 4);
        if (checks.Length == 0)
        {
            UiTheme.DrawText(graphics, "尚未执行检测", UiTheme.Small, UiTheme.Muted, new Rectangle(pad, start, width - pad * 2, UiTheme.S(this, DesignDetailRowHeight)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            return;
        }

        // At most four rows are drawn, matching the height Relayout reserved.
        var rows = checks.Take(4).ToArray();
        for (var index = 0; index < rows.Length; index++)
        {
            var rowRect = new Rectangle(pad, start + index * UiTheme.S(this, DesignDetailRowHeight), width - pad * 2, UiTheme.S(this, DesignDetailRowHeight));
            var item = rows[index];
            var color = UiTheme.CheckColor(item);
            var dotSize = UiTheme.S(this, 5);
            using (var dot = new SolidBrush(color))
                graphics.FillEllipse(dot, rowRect.X, rowRect.Y + UiTheme.S(this, 8), dotSize, dotSize);
            UiTheme.DrawText(graphics, UiTheme.Clip(item.Name, 18), UiTheme.SmallBold, UiTheme.Text, new Rectangle(rowRect.X + UiTheme.S(this, 11), rowRect.Y + UiTheme.S(this, 1), UiTheme.S(this, 135), UiTheme.S(this, 14)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            var status = item.Success ? $"正常 · {item.ElapsedMs} ms" : "异常";
            UiTheme.DrawText(graphics, status, UiTheme.Small, color, new Rectangle(rowRect.Right - UiTheme.S(this, 112), rowRect.Y + UiTheme.S(this, 1), UiTheme.S(this, 112), UiTheme.S(this, 14)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
            UiTheme.DrawText(graphics, UiTheme.Clip(item.Detail, 58), UiTheme.Small, UiTheme.Faint, new Rectangle(rowRect.X + UiTheme.S(this, 11), rowRect.Y + UiTheme.S(this, 15), rowRect.Width - UiTheme.S(this, 15), UiTheme.S(this, 13)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            // Separators go only between rows, drawn fainter at alpha 115.
            if (index < rows.Length - 1) DrawSeparator(graphics, rowRect.Bottom, rowRect.Left, rowRect.Right, 115);
        }
    }

    private void DrawMetric(Graphics graphics, int x, int y, int width, string label, string value, Color color)
    {
        UiTheme.DrawText(graphics, label, UiTheme.Small, UiTheme.Muted, new Rectangle(x, y, width, UiTheme.S(this, 13)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        UiTheme.DrawText(graphics, value, UiTheme.BodyBold, color, new Rectangle(x, y + UiTheme.S(this, 13), width, UiTheme.S(this, 20)), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    private void DrawChevron(Graphics graphics, int x, int y)
    {
        using var pen = new Pen(UiTheme.Faint, UiTheme.SF(this, 1.1f));
        var center = y + UiTheme.S(this, 9);
        graphics.DrawLine(pen, x, center - UiTheme.S(this, 3), x + UiTheme.S(this, 4), center);
        graphics.DrawLine(pen, x + UiTheme.S(this, 4), center, x, center + UiTheme.S(this, 3));
    }

    private void DrawSeparator(Graphics graphics, int y, int left, int right, int alpha = 255)
    {
        using var pen = new Pen(UiTheme.WithAlpha(UiTheme.BorderSoft, alpha), UiTheme.SF(this, 1));
        graphics.DrawLine(pen, left, y, right, y);
    }

    /// <summary>
    /// While ActivePath is still Initializing, the overall Mode is shown instead.
    /// </summary>
    private NetworkMode ActivePath() =>
        _status.ActivePath == NetworkMode.Initializing ? _status.Mode : _status.ActivePath;

    /// <summary>
    /// Checked in priority order: unconfigured, then a disconnected or recovery mode, then no
    /// health yet, then unreachable internet, and otherwise reachable.
    /// </summary>
    private (string Text, Color Color) InternetStatus()
    {
        if (IsUnconfigured())
        {
            return ("尚未配置", UiTheme.Muted);
        }
        if (_status.Mode is NetworkMode.Disconnected or NetworkMode.RecoveryRequired)
        {
            return ("网络异常", UiTheme.Danger);
        }
        if (_status.Health is null)
        {
            return ("等待检测", UiTheme.Paused);
        }
        if (!_status.Health.InternetHealthy)
        {
            return ("外网不可达", UiTheme.Warning);
        }
        return ("外网可达", UiTheme.Healthy);
    }

    /// <summary>
    /// Initializing and any mode not listed fall to the not-configured label.
    /// </summary>
    private static string ActivePathName(NetworkMode mode) => mode switch
    {
        NetworkMode.Proxy => "旁路由",
        NetworkMode.Direct => "主路由",
        NetworkMode.Switching => "切换中",
        NetworkMode.Degraded => "网络异常",
        NetworkMode.Disconnected => "未连接",
        NetworkMode.ExternalConfiguration => "外部网络",
        NetworkMode.RecoveryRequired => "需要恢复",
        _ => "尚未配置"
    };

    /// <summary>
    /// The unconfigured guard is tested before the policy; any policy other than Auto, Paused or
    /// ForceDirect is described as pinned to the proxy route.
    /// </summary>
    private string PolicyHint() => _status.Policy switch
    {
        _ when IsUnconfigured() => "完成设置后可启用",
        ControlPolicy.Auto => "按健康检查自动选择路径",
        ControlPolicy.Paused => "自动切换已暂停，仍在监测",
        ControlPolicy.ForceDirect => "手动固定主路由；自动切换未启用",
        _ => "手动固定旁路由；自动切换未启用"
    };

    private string PolicyStateText() => _status.Policy switch
    {
        _ when IsUnconfigured() => "未启用",
        ControlPolicy.Auto => "已启用",
        ControlPolicy.Paused => "已暂停",
        ControlPolicy.ForceDirect => "固定主路由",
        _ => "固定旁路由"
    };

    /// <summary>
    /// For example, 5 checks with 2 failures give "5 项 · 2 项异常", and none failing gives "5 项 ·
    /// 全部正常".
    /// </summary>
    private string DiagnosticsSummary()
    {
        if (IsUnconfigured()) return "配置后可查看";
        var checks = _status.Health?.Checks ?? [];
        if (checks.Length == 0) return "尚未检测";
        var failed = checks.Count(item => !item.Success);
        return failed == 0 ? $"{checks.Length} 项 · 全部正常" : $"{checks.Length} 项 · {failed} 项异常";
    }

    /// <summary>
    /// Returns the first reason in priority order: notice, disconnected or recovery mode,
    /// unreachable internet, unhealthy proxy, degraded mode, external configuration. It returns
    /// null when nothing needs reporting, which also hides the banner.
    /// </summary>
    private string? FailureSummary()
    {
        if (_notice is not null)
        {
            return _notice;
        }

        if (_status.Mode is NetworkMode.Disconnected or NetworkMode.RecoveryRequired)
        {
            return string.IsNullOrWhiteSpace(_status.Message) ? "网络需要处理" : _status.Message;
        }

        var checks = _status.Health?.Checks ?? [];
        if (_status.Health is not null && !_status.Health.InternetHealthy)
        {
            // Looks for the first failed check whose name contains the outbound term so the banner
            // can include its detail.
            var outbound = checks.FirstOrDefault(check =>
                !check.Success && check.Name.Contains("出口", StringComparison.Ordinal));
            return outbound is null ? "当前出口不可达" : $"当前出口不可达：{outbound.Detail}";
        }

        if (_status.Health is not null && !_status.Health.ProxyHealthy)
        {
            // Prefers a failed SOCKS check and falls back to a failed check naming the proxy route
            // or the outbound.
            var proxy = checks.FirstOrDefault(check =>
                !check.Success && check.Name.Contains("SOCKS", StringComparison.Ordinal))
                ?? checks.FirstOrDefault(check =>
                    !check.Success && (check.Name.Contains("旁路由", StringComparison.Ordinal)
                                       || check.Name.Contains("出口", StringComparison.Ordinal)));
            return proxy is null ? "旁路由状态不可用" : $"旁路由状态不可用：{proxy.Detail}";
        }

        if (_status.Mode == NetworkMode.Degraded)
        {
            return string.IsNullOrWhiteSpace(_status.Message) ? "网络状态异常" : _status.Message;
        }

        if (_status.Mode == NetworkMode.ExternalConfiguration)
        {
            return string.IsNullOrWhiteSpace(_status.Message) ? "检测到外部网络配置" : _status.Message;
        }

        return null;
    }

    /// <summary>
    /// Starts a drag only for a left press inside the header strip. The offset is the screen cursor
    /// position minus the form location, and capturing the mouse keeps move events arriving when
    /// the cursor leaves the form.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !_headerDragBounds.Contains(e.Location)) {
            return;
        }

        _dragging = true;
        _dragOffset = PointToScreen(e.Location);
        _dragOffset = new Point(_dragOffset.X - Left, _dragOffset.Y - Top);
        Capture = true;
    }

    /// <summary>
    /// Does nothing if the state is unchanged. Unlike the toggle handler, it does not keep the
    /// bottom edge fixed or pull the panel back on screen.
    /// </summary>
    internal void SetDiagnosticsExpanded(bool expanded)
    {
        if (_diagnosticsExpanded == expanded) return;
        _diagnosticsExpanded = expanded;
        _diagnosticsToggle.Expanded = expanded;
        Relayout();
    }

    /// <summary>
    /// The new location is the screen cursor position minus the offset stored on press.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) {
            return;
        }

        var screen = PointToScreen(e.Location);
        Location = new Point(screen.X - _dragOffset.X, screen.Y - _dragOffset.Y);
    }

    /// <summary>
    /// Releases capture and pulls the panel back onto the screen if the drag left part of it off
    /// screen.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || !_dragging) {
            return;
        }

        _dragging = false;
        Capture = false;
        EnsureVisibleOnScreen();
    }

    /// <summary>
    /// The tooltip was created without a container, so it is disposed here explicitly.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
        }
        base.Dispose(disposing);
    }
}
