namespace GatewayKeepalive.Tray.Ui;

/// <summary>A rounded button: accent fill when <see cref="Emphasized"/>, an outline when <see cref="Ghost"/>, with hover, pressed and disabled looks.</summary>
internal sealed class PanelChip : PanelControl
{
    private bool _pressed;

    [System.ComponentModel.DefaultValue(false)]
    public bool Emphasized { get; set; }

    [System.ComponentModel.DefaultValue(false)]
    public bool Ghost { get; set; }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is not (Keys.Enter or Keys.Space) || !Enabled) return;
        e.Handled = true;
        OnClick(EventArgs.Empty);
    }

    protected override void OnMouseLeave(EventArgs e) { _pressed = false; base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); _pressed = e.Button == MouseButtons.Left; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        UiTheme.Configure(g);
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        var radius = UiTheme.S(this, 8);
        var alpha = !Enabled ? 110 : _pressed ? 200 : Hover ? 230 : 255;
        Color text;
        if (Emphasized)
        {
            UiTheme.FillRounded(g, bounds, radius, UiTheme.WithAlpha(UiTheme.Accent, alpha));
            text = UiTheme.WithAlpha(Color.White, Enabled ? 255 : 180);
        }
        else
        {
            if (Hover || _pressed) UiTheme.FillRounded(g, bounds, radius, UiTheme.WithAlpha(UiTheme.BorderSoft, _pressed ? 140 : 80));
            if (Ghost) UiTheme.StrokeRounded(g, bounds, radius, UiTheme.BorderSoft, UiTheme.SF(this, 1));
            text = Enabled ? UiTheme.Text : UiTheme.Faint;
        }
        UiTheme.DrawText(g, Text, Font, text, bounds, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues) UiTheme.StrokeRounded(g, bounds, radius, UiTheme.WithAlpha(UiTheme.Accent, 140), UiTheme.SF(this, 1.5f));
    }
}
