using GatewayKeepalive.Core;

namespace GatewayKeepalive.Tray.Ui;

/// <summary>
/// 连接、规则和检测设置: every AppSettings field plus login start. It is handed the values to show, a way to
/// list adapters and a save callback; a failure of either shows in the dialog and keeps it open.
/// </summary>
internal sealed class SettingsForm : Form
{
    internal static readonly (ControlPolicy Policy, string Text)[] Policies =
        [(ControlPolicy.Auto, "自动保活"), (ControlPolicy.Paused, "暂停自动切换"), (ControlPolicy.ForceDirect, "固定主路由"), (ControlPolicy.ForceProxy, "固定旁路由")];

    private readonly AppSettings _settings;
    private readonly Func<Task<IReadOnlyList<AdapterInfo>>> _listAdapters;
    private readonly Func<AppSettings, bool, Task> _save;
    private readonly TableLayoutPanel _table = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12, 10, 18, 6) };
    private readonly ComboBox _adapter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly Label _error = new() { Name = "error", Dock = DockStyle.Fill, ForeColor = UiTheme.Danger, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _ok = new() { Text = "保存", Width = 80 };
    private readonly TextBox _directGateway, _proxyGateway, _proxyDns, _directDnsServers, _testHosts, _directTestHosts;
    private readonly CheckBox _preserveDirectDns, _directDnsAutomatic, _useSocks, _restoreOnExit, _notifications, _autostart;
    private readonly NumericUpDown _socksPort, _required, _requiredDirect, _interval, _success, _failure, _recoveryCooldown, _failureCooldown, _probeTimeout, _roundTimeout;
    private readonly ComboBox _policy = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };

    public SettingsForm(AppSettings settings, bool autostart, string dataDirectory,
        Func<Task<IReadOnlyList<AdapterInfo>>> listAdapters, Func<AppSettings, bool, Task> save)
    {
        _settings = settings;
        _listAdapters = listAdapters;
        _save = save;
        Text = "网关保活 · 连接、规则和检测设置";
        Font = UiTheme.Body;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(UiTheme.S(this, 500), UiTheme.S(this, 640));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        Heading("连接");
        Row("网卡", _adapter);
        _directGateway = TextField("主路由网关", settings.DirectGateway);
        _proxyGateway = TextField("旁路由网关", settings.ProxyGateway);
        _proxyDns = TextField("旁路由 DNS", settings.ProxyDns);
        _preserveDirectDns = CheckField("直连恢复原 DNS", settings.PreserveOriginalDirectDns);
        _directDnsAutomatic = CheckField("直连 DNS 自动获取", settings.DirectDnsAutomatic);
        _directDnsServers = TextField("直连 DNS 服务器", string.Join(", ", settings.DirectDnsServers));
        _useSocks = CheckField("检测旁路由 SOCKS5", settings.UseSocks);
        _socksPort = NumberField("SOCKS5 端口", settings.SocksPort, 65535);
        Heading("规则");
        _testHosts = TextField("旁路由探测目标", string.Join(", ", settings.TestHosts));
        _required = NumberField("旁路由成功目标数", settings.RequiredHealthyTargets, 5);
        _directTestHosts = TextField("直连探测目标", string.Join(", ", settings.DirectTestHosts));
        _requiredDirect = NumberField("直连成功目标数", settings.RequiredDirectHealthyTargets, 5);
        _policy.Items.AddRange(Policies.Select(x => (object)x.Text).ToArray());
        _policy.SelectedIndex = Math.Max(0, Array.FindIndex(Policies, x => x.Policy == settings.Policy));
        Row("控制模式", _policy);
        Heading("检测");
        _interval = NumberField("检测间隔（秒）", settings.IntervalSeconds, 3600);
        _success = NumberField("连续成功阈值", settings.SuccessThreshold, 100);
        _failure = NumberField("连续失败阈值", settings.FailureThreshold, 100);
        _recoveryCooldown = NumberField("切回旁路由冷却（秒）", settings.RecoveryCooldownSeconds, 3600);
        _failureCooldown = NumberField("切回直连冷却（秒）", settings.FailureCooldownSeconds, 3600);
        _probeTimeout = NumberField("探针超时（毫秒）", settings.ProbeTimeoutMs, 60000);
        _roundTimeout = NumberField("整轮预算（毫秒）", settings.RoundTimeoutMs, 60000);
        Heading("程序");
        _restoreOnExit = CheckField("退出时恢复原网络配置", settings.RestoreOnExit);
        _notifications = CheckField("显示切换和故障通知", settings.Notifications);
        _autostart = CheckField("登录时自动启动", autostart);
        Row("数据目录", new TextBox { Text = dataDirectory, ReadOnly = true, Dock = DockStyle.Fill });

        var cancel = new Button { Text = "取消", Width = 80, DialogResult = DialogResult.Cancel };
        _ok.Click += async (_, _) => await SaveAsync();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false };
        buttons.Controls.AddRange([cancel, _ok]);
        var footer = new Panel { Dock = DockStyle.Bottom, Height = UiTheme.S(this, 44), Padding = new Padding(12, 8, 12, 8) };
        footer.Controls.Add(_error);
        footer.Controls.Add(buttons);
        Controls.Add(_table);
        Controls.Add(footer);
        AcceptButton = _ok;
        CancelButton = cancel;
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        await LoadAdaptersAsync();
    }

    internal async Task LoadAdaptersAsync()
    {
        try
        {
            var adapters = await _listAdapters();
            _adapter.Items.Clear();
            foreach (var adapter in adapters) _adapter.Items.Add(new AdapterItem(adapter));
            _adapter.SelectedIndex = adapters.ToList().FindIndex(x => x.Id == _settings.AdapterId);
            if (_adapter.SelectedIndex < 0 && adapters.Count > 0) _adapter.SelectedIndex = 0;
        }
        catch (Exception exception)
        {
            _error.Text = "读取网卡失败：" + exception.Message;
        }
    }

    /// <summary>Builds the settings from the fields and hands them to the save callback; success closes the dialog.</summary>
    internal async Task SaveAsync()
    {
        _error.Text = string.Empty;
        _ok.Enabled = false;
        try
        {
            var settings = _settings with
            {
                Configured = true,
                AdapterId = (_adapter.SelectedItem as AdapterItem)?.Adapter.Id ?? Guid.Empty,
                DirectGateway = _directGateway.Text.Trim(),
                ProxyGateway = _proxyGateway.Text.Trim(),
                ProxyDns = _proxyDns.Text.Trim(),
                PreserveOriginalDirectDns = _preserveDirectDns.Checked,
                DirectDnsAutomatic = _directDnsAutomatic.Checked,
                DirectDnsServers = List(_directDnsServers),
                UseSocks = _useSocks.Checked,
                SocksPort = (int)_socksPort.Value,
                TestHosts = List(_testHosts),
                RequiredHealthyTargets = (int)_required.Value,
                DirectTestHosts = List(_directTestHosts),
                RequiredDirectHealthyTargets = (int)_requiredDirect.Value,
                IntervalSeconds = (int)_interval.Value,
                SuccessThreshold = (int)_success.Value,
                FailureThreshold = (int)_failure.Value,
                RecoveryCooldownSeconds = (int)_recoveryCooldown.Value,
                FailureCooldownSeconds = (int)_failureCooldown.Value,
                ProbeTimeoutMs = (int)_probeTimeout.Value,
                RoundTimeoutMs = (int)_roundTimeout.Value,
                Policy = Policies[Math.Max(0, _policy.SelectedIndex)].Policy,
                RestoreOnExit = _restoreOnExit.Checked,
                Notifications = _notifications.Checked,
            };
            await _save(settings, _autostart.Checked);
            DialogResult = DialogResult.OK;
        }
        catch (Exception exception)
        {
            _error.Text = exception.Message;
        }
        finally
        {
            _ok.Enabled = true;
        }
    }

    private static string[] List(TextBox box) =>
        box.Text.Split([',', '，', ';', ' '], StringSplitOptions.RemoveEmptyEntries);

    private void Heading(string text) =>
        Row(new Label { Text = text, Font = UiTheme.BodyBold, AutoSize = true, Margin = new Padding(0, 10, 0, 2) }, null);

    private void Row(string label, Control field) =>
        Row(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(8, 6, 10, 6) }, field);

    private void Row(Label label, Control? field)
    {
        _table.RowCount++;
        _table.Controls.Add(label, 0, _table.RowCount - 1);
        if (field is null) _table.SetColumnSpan(label, 2);
        else _table.Controls.Add(field, 1, _table.RowCount - 1);
    }

    private TextBox TextField(string label, string value)
    {
        var box = new TextBox { Text = value, Dock = DockStyle.Fill };
        Row(label, box);
        return box;
    }

    private CheckBox CheckField(string label, bool value)
    {
        var box = new CheckBox { Checked = value, AutoSize = true };
        Row(label, box);
        return box;
    }

    private NumericUpDown NumberField(string label, int value, int maximum)
    {
        var box = new NumericUpDown { Minimum = -1, Maximum = maximum + 1, Width = 100 };
        box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        Row(label, box);
        return box;
    }

    private sealed record AdapterItem(AdapterInfo Adapter)
    {
        public override string ToString() =>
            $"{Adapter.Name}（{(Adapter.Addresses.Length == 0 ? "无 IPv4" : string.Join(", ", Adapter.Addresses.Select(x => $"{x.Address}/{x.PrefixLength}")))}）";
    }
}
