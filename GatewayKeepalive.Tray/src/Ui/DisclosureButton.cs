namespace GatewayKeepalive.Tray.Ui;

/// <summary>A header row with a summary and a chevron; click, Enter or Space raise <see cref="Toggled"/>, the owner sets <see cref="Expanded"/>.</summary>
internal sealed class DisclosureButton : PanelControl
{
    private string _summary = string.Empty;
    private bool _expanded;

    public event EventHandler? Toggled;

    [System.ComponentModel.DefaultValue("")]
    public string Summary
    {
        get => _summary;
        set { _summary = value ?? string.Empty; Invalidate(); }
    }

    [System.ComponentModel.DefaultValue(false)]
    public bool Expanded
    {
        get => _expanded;
        set { _expanded = value; Invalidate(); }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Enabled) Toggled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is not (Keys.Enter or Keys.Space) || !Enabled) return;
        e.Handled = true;
        Toggled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        UiTheme.Configure(g);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        if (Hover && Enabled) UiTheme.FillRounded(g, bounds, UiTheme.S(this, 6), UiTheme.WithAlpha(UiTheme.BorderSoft, 90));
        var text = Enabled ? UiTheme.Text : UiTheme.Faint;
        var chevronWidth = UiTheme.S(this, 18);
        UiTheme.DrawText(g, Text, UiTheme.BodyBold, text, new Rectangle(0, 0, Width / 2, Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        UiTheme.DrawText(g, Summary, UiTheme.Small, UiTheme.Muted, new Rectangle(Width / 2, 0, Width / 2 - chevronWidth, Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        using var pen = new Pen(text, UiTheme.SF(this, 1.2f));
        var cx = Width - chevronWidth / 2;
        var cy = Height / 2;
        var half = UiTheme.S(this, 4);
        var rise = Expanded ? -UiTheme.S(this, 2) : UiTheme.S(this, 2);
        g.DrawLine(pen, cx - half, cy - rise, cx, cy + rise);
        g.DrawLine(pen, cx, cy + rise, cx + half, cy - rise);
    }
}
