using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.CompilerServices;
using GatewayKeepalive.Core;

namespace GatewayKeepalive.Tray.Ui;

/// <summary>Fonts, colours, scaling and drawing helpers shared by the custom-painted panel and its controls.</summary>
internal static class UiTheme
{
    private const string FontFamilyName = "Microsoft YaHei UI";
    private static readonly ConditionalWeakTable<Control, object> Dpi = new();

    public static readonly Font PanelTitle = new(FontFamilyName, 10.5f, FontStyle.Bold);
    public static readonly Font Hero = new(FontFamilyName, 18f, FontStyle.Bold);
    public static readonly Font Body = new(FontFamilyName, 9f);
    public static readonly Font BodyBold = new(FontFamilyName, 9f, FontStyle.Bold);
    public static readonly Font Small = new(FontFamilyName, 8.25f);
    public static readonly Font SmallBold = new(FontFamilyName, 8.25f, FontStyle.Bold);

    public static readonly Color Background = Color.White;
    public static readonly Color Text = Color.FromArgb(31, 35, 41);
    public static readonly Color Muted = Color.FromArgb(100, 106, 115);
    public static readonly Color Faint = Color.FromArgb(143, 149, 158);
    public static readonly Color Accent = Color.FromArgb(51, 112, 255);
    public static readonly Color Warning = Color.FromArgb(217, 119, 6);
    public static readonly Color Danger = Color.FromArgb(216, 57, 49);
    public static readonly Color Healthy = Color.FromArgb(46, 161, 33);
    public static readonly Color Paused = Color.FromArgb(143, 149, 158);
    public static readonly Color BorderSoft = Color.FromArgb(222, 224, 227);

    /// <summary>Scales 96-dpi design units by the control's horizontal DPI.</summary>
    public static int S(Control control, int value) => (int)Math.Round(SF(control, value));

    public static float SF(Control control, float value)
    {
        if (Dpi.TryGetValue(control, out var cached)) return value * (float)cached / 96f;
        // Before the control has a handle, the screen's DPI stands in; creating the handle here would re-enter layout.
        float dpi;
        using (var graphics = control.IsHandleCreated ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero)) dpi = graphics.DpiX;
        if (control.IsHandleCreated && !Dpi.TryGetValue(control, out _)) Dpi.Add(control, dpi);
        return value * dpi / 96f;
    }

    public static void Configure(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
    }

    public static void DrawText(Graphics graphics, string text, Font font, Color color, Rectangle bounds, TextFormatFlags flags) =>
        TextRenderer.DrawText(graphics, text, font, bounds, color, flags | TextFormatFlags.NoPrefix);

    public static Color InternetColor(HealthReport? health) =>
        health is null ? Paused : health.InternetHealthy ? Healthy : Warning;

    public static Color CheckColor(ProbeResult result) => result.Success ? Healthy : Danger;

    public static string Clip(string? text, int max) =>
        text is null || text.Length <= max ? text ?? string.Empty : text[..(max - 1)] + "…";

    public static string Elapsed(DateTimeOffset? at)
    {
        if (at is null) return "从未";
        var elapsed = DateTimeOffset.Now - at.Value;
        return elapsed.TotalMinutes < 1 ? "刚刚"
            : elapsed.TotalHours < 1 ? $"{(int)elapsed.TotalMinutes} 分钟前"
            : elapsed.TotalDays < 1 ? $"{(int)elapsed.TotalHours} 小时前"
            : $"{(int)elapsed.TotalDays} 天前";
    }

    public static string LocalTime(DateTimeOffset at)
    {
        var local = at.ToLocalTime();
        return local.Date == DateTime.Today ? local.ToString("HH:mm:ss") : local.ToString("MM-dd HH:mm");
    }

    public static void FillRounded(Graphics graphics, Rectangle bounds, int radius, Color color)
    {
        using var path = RoundedPath(bounds, radius);
        using var brush = new SolidBrush(color);
        graphics.FillPath(brush, path);
    }

    public static void StrokeRounded(Graphics graphics, Rectangle bounds, int radius, Color color, float width)
    {
        using var path = RoundedPath(bounds, radius);
        using var pen = new Pen(color, width);
        graphics.DrawPath(pen, path);
    }

    public static Color WithAlpha(Color color, int alpha) => Color.FromArgb(Math.Clamp(alpha, 0, 255), color);

    private static GraphicsPath RoundedPath(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
