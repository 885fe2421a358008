namespace GatewayKeepalive.Tray.Ui;

/// <summary>An on/off switch; setting <see cref="Checked"/> by code raises nothing, a click or Space raises <see cref="UserToggled"/>.</summary>
internal sealed class ToggleSwitch : PanelControl
{
    private bool _checked;

    public event EventHandler? UserToggled;

    [System.ComponentModel.DefaultValue(false)]
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
            Invalidate();
        }
    }

    private void Flip()
    {
        if (!Enabled) return;
        Checked = !Checked;
        UserToggled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Focus();
        Flip();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Space) return;
        e.Handled = true;
        Flip();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        UiTheme.Configure(g);
        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        var alpha = Enabled ? 255 : 110;
        UiTheme.FillRounded(g, track, Height / 2, UiTheme.WithAlpha(Checked ? UiTheme.Accent : UiTheme.BorderSoft, alpha));
        var inset = UiTheme.S(this, 3);
        var knob = Height - inset * 2 - 1;
        var x = Checked ? Width - 1 - inset - knob : inset;
        using var brush = new SolidBrush(UiTheme.WithAlpha(Color.White, alpha));
        g.FillEllipse(brush, x, inset, knob, knob);
        if (Focused && ShowFocusCues) UiTheme.StrokeRounded(g, track, Height / 2, UiTheme.WithAlpha(UiTheme.Accent, 120), UiTheme.SF(this, 1));
    }
}
