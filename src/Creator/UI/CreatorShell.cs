/*
 * Draws the Creator workspace frame around the editors and owns its tab strip and status bar.
 * Setup wires the tab callback; Update, called every frame, lays out both children once on its
 * first call, forwards input to them and tracks which action tooltip is pending. DrawBackground
 * fills the panel areas before content is drawn, and DrawOverlay then draws tabs, header status,
 * the status bar and the tooltip on top. The static helpers draw headings, rows, badges and a
 * scrollbar for the screens that use this shell.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Creator.UI;

/// <summary>
/// Chrome for the Creator workspace — top bar, header strip, three-pane body, bottom status bar.
/// </summary>
public sealed class CreatorShell
{
    private readonly GameContext _ctx;
    /// <summary>
    /// Set after the first Update so child layout happens once; later changes to Layout's top or
    /// bottom bar are not picked up.
    /// </summary>
    private bool _navLaidOut;
    /// <summary>
    /// Transform saved by Update so DrawOverlay can place the tooltip at the mouse in reference
    /// coordinates.
    /// </summary>
    private UiTransform _tf;

    public CreatorLayout Layout { get; }
    public CreatorNavTabs Nav { get; } = new();
    public CreatorStatusBar Status { get; } = new();

    public string HeaderName { get; set; } = "";
    public string HeaderStatus { get; set; } = "";
    public Color HeaderStatusColor { get; set; } = UiTheme.TextDim;

    /// <summary>
    /// Sits 6 px below the top bar, with the same 16 px left margin as the first tab.
    /// </summary>
    public Rectangle NameFieldRect => new Rectangle(16, Layout.TopBar.Bottom + 6, 480, 28);

    public CreatorShell(GameContext ctx, CreatorLayout layout)
    {
        _ctx = ctx;
        Layout = layout;
    }

    public void Setup(int activeTab, Action<int> onTabSelected)
    {
        Nav.ActiveIndex = activeTab;
        Nav.OnTabSelected = onTabSelected;
    }

    /// <summary>
    /// Must run before DrawOverlay each frame, which uses the saved transform and tooltip timer.
    /// </summary>
    public void Update(UiTransform tf, float dt)
    {
        _tf = tf;
        var input = _ctx.Input;
        if (!_navLaidOut)
        {
            Nav.Layout(Layout.TopBar, _ctx.Theme.Body);
            Status.Layout(Layout.BottomBar);
            _navLaidOut = true;
        }
        Nav.Update(input, tf);
        Status.Update(input, tf);

        // Track hovered button tooltip
        _tooltipText = null;
        // The first hovered action with a non-empty tooltip wins.
        foreach (var btn in Status.Actions)
        {
            if (btn.IsHovered && !string.IsNullOrEmpty(btn.Tooltip))
            {
                _tooltipText = btn.Tooltip;
                break;
            }
        }
        // The timer keeps running while any tooltip text is present, even if the hover moves
        // straight from one button to another, and resets only when none is hovered.
        if (_tooltipText != null)
            _tooltipTimer += dt;
        else
            _tooltipTimer = 0;
    }

    private string _tooltipText;
    private float _tooltipTimer;
    /// <summary>
    /// Seconds of continuous hover before the tooltip is drawn.
    /// </summary>
    private const float TooltipDelay = 0.4f;

    /// <summary>
    /// Fills the top bar, bottom bar and any header or side panel that is not Rectangle.Empty,
    /// giving each of the first four a 1 px border on its inner edge.
    /// </summary>
    public void DrawBackground(SpriteBatch sb)
    {
        // Top bar (tabs)
        UiTextures.FillRect(sb, Layout.TopBar, new Color(12, 14, 20, 250));
        UiTextures.FillRect(
            sb,
            new Rectangle(Layout.TopBar.Left, Layout.TopBar.Bottom - 1, Layout.TopBar.Width, 1),
            UiTheme.PanelBorder);

        // Subject header strip
        if (Layout.Header != Rectangle.Empty)
        {
            UiTextures.FillRect(sb, Layout.Header, new Color(14, 16, 23, 250));
            UiTextures.FillRect(
                sb,
                new Rectangle(Layout.Header.Left, Layout.Header.Bottom - 1, Layout.Header.Width, 1),
                UiTheme.PanelBorder);
        }

        // Left panel
        if (Layout.LeftPanel != Rectangle.Empty)
        {
            UiTextures.FillRect(sb, Layout.LeftPanel, new Color(20, 22, 32, 245));
            UiTextures.FillRect(
                sb,
                new Rectangle(Layout.LeftPanel.Right - 1, Layout.LeftPanel.Top, 1, Layout.LeftPanel.Height),
                UiTheme.PanelBorder);
        }

        // Right panel
        if (Layout.RightPanel != Rectangle.Empty)
        {
            UiTextures.FillRect(sb, Layout.RightPanel, new Color(20, 22, 32, 245));
            UiTextures.FillRect(
                sb,
                new Rectangle(Layout.RightPanel.Left, Layout.RightPanel.Top, 1, Layout.RightPanel.Height),
                UiTheme.PanelBorder);
        }

        // Bottom bar
        UiTextures.FillRect(sb, Layout.BottomBar, new Color(16, 18, 26, 240));
    }

    public void DrawOverlay(SpriteBatch sb)
    {
        var theme = _ctx.Theme;
        Nav.Draw(sb, theme);
        // Header status is right-aligned 16 px from the header's right edge and vertically
        // centered.
        if (Layout.Header != Rectangle.Empty && HeaderStatus.Length > 0)
        {
            // Draw status text right-aligned in header
            var sz = theme.Body.MeasureString(HeaderStatus);
            sb.DrawString(
                theme.Body,
                HeaderStatus,
                new Vector2(Layout.Header.Right - 16 - sz.X, Layout.Header.Y + (Layout.Header.Height - sz.Y) / 2f),
                HeaderStatusColor);
        }
        Status.Draw(sb, theme);

        // Tooltip overlay
        if (_tooltipText != null && _tooltipTimer >= TooltipDelay)
        {
            // Get mouse position from the transform (stored during Update)
            var mp = _tf.WindowToRef(_ctx.Input.MousePosition);
            var tipSize = theme.Small.MeasureString(_tooltipText);
            int pad = 6;
            // The tooltip box sits 12 px right and 16 px below the pointer, padded 6 px per side
            // around the small-font text, and is drawn last so it covers everything else.
            var bg = new Rectangle((int)(mp.X + 12), (int)(mp.Y + 16), (int)tipSize.X + pad * 2, (int)tipSize.Y + pad * 2);
            UiTextures.FillRect(sb, bg, new Color(16, 18, 26, 240));
            UiTextures.OutlineRect(sb, bg, 1, UiTheme.PanelBorder);
            sb.DrawString(theme.Small, _tooltipText, new Vector2(bg.X + pad, bg.Y + pad), UiTheme.Text);
        }
    }

    /// <summary>Draws a right-panel section heading.</summary>
    public static void DrawPanelHeading(SpriteBatch sb, UiTheme theme, string text, Rectangle region)
    {
        // The heading box is inset 12 px and 28 px tall; the separator lands at region.Y + 40, so
        // panel content should begin below that.
        var hr = new Rectangle(region.X + 12, region.Y + 8, region.Width - 24, 28);
        // Heading in uppercase for creator panels
        sb.DrawString(theme.Heading, text.ToUpper(), new Vector2(hr.X, hr.Y), UiTheme.TextDim);
        // Separator under heading
        var sep = new Rectangle(region.X + 12, hr.Bottom + 4, region.Width - 24, 1);
        UiTextures.FillRect(sb, sep, new Color(UiTheme.PanelBorder.R, UiTheme.PanelBorder.G, UiTheme.PanelBorder.B, (byte)120));
    }

    /// <summary>Draws a section heading inside a scrollable panel.</summary>
    public static void DrawSectionHeading(SpriteBatch sb, UiTheme theme, string text, int x, int y)
    {
        sb.DrawString(theme.Small, text.ToUpper(), new Vector2(x, y), UiTheme.Accent);
    }

    /// <summary>Draws a property row (label + value) inside a scrollable panel.</summary>
    public static void DrawPropertyRow(SpriteBatch sb, UiTheme theme, string label, string value, int x, int y, int width)
    {
        // Label left-aligned at x, value right-aligned to x + width, both at the same top y.
        sb.DrawString(theme.Body, label, new Vector2(x, y), UiTheme.TextDim);
        var sz = theme.Body.MeasureString(value);
        sb.DrawString(theme.Body, value, new Vector2(x + width - sz.X, y), UiTheme.Text);
    }

    /// <summary>Draws a dimmed hint text.</summary>
    public static void DrawHint(SpriteBatch sb, UiTheme theme, string text, int x, int y)
    {
        sb.DrawString(theme.Small, text, new Vector2(x, y), new Color(UiTheme.TextDim.R, UiTheme.TextDim.G, UiTheme.TextDim.B, (byte)160));
    }

    /// <summary>Draws a validation badge (dot + label).</summary>
    public static void DrawValidationBadge(SpriteBatch sb, UiTheme theme, string text, Color color, int x, int y)
    {
        // An 8 px dot set 4 px down, with the label 14 px to its right.
        var dot = new Rectangle(x, y + 4, 8, 8);
        UiTextures.FillRect(sb, dot, color);
        sb.DrawString(theme.Small, text, new Vector2(x + 14, y), color);
    }

    /// <summary>Draws the title + subtitle + New button header used by browse screens.</summary>
    public static void DrawBrowseHeader(SpriteBatch sb, UiTheme theme, Rectangle ws,
                                         string title, string subtitle,
                                         Rectangle newBtn, string newLabel)
    {
        // Title
        sb.DrawString(theme.Heading, title,
                      new Vector2(ws.X + 24, ws.Y + 8), UiTheme.Text);
        // Subtitle sits 42 px under the title; the New button's rectangle comes from the caller,
        // since this only draws it.
        sb.DrawString(theme.Small, subtitle,
                      new Vector2(ws.X + 24, ws.Y + 50), UiTheme.TextDim);

        // New button
        UiTextures.FillRect(sb, newBtn, new Color(30, 32, 42));
        UiTextures.OutlineRect(sb, newBtn, 1, UiTheme.Accent);
        var sz = theme.Body.MeasureString(newLabel);
        sb.DrawString(theme.Body, newLabel,
                      new Vector2(newBtn.X + (newBtn.Width - sz.X) / 2f, newBtn.Y + (newBtn.Height - sz.Y) / 2f),
                      UiTheme.Text);
    }

    /// <summary>Draws a thin vertical scroll indicator on the right edge of an area.</summary>
    public static void DrawScrollbar(SpriteBatch sb, UiTheme theme, Rectangle area, CreatorScroller scroll)
    {
        if (!scroll.Visible) return;
        var track = new Rectangle(area.Right - 8, area.Y, 4, area.Height);
        UiTextures.FillRect(sb, track, new Color(30, 32, 42));
        // Thumb height is the visible share of the content: area 400 with MaxOffset 400 gives
        // ratio 0.5 and a 200 px thumb, never below 24 px.
        float ratio = (float)area.Height / (area.Height + scroll.MaxOffset);
        // Math.Clamp throws when min exceeds max, so the area must be at least 24 px tall.
        int thumbH = System.Math.Clamp((int)(area.Height * ratio), 24, area.Height);
        float posRatio = scroll.MaxOffset == 0 ? 0 : (float)scroll.Offset / scroll.MaxOffset;
        // Offset 200 of 400 puts the thumb halfway along the free track: area.Y + (400 - 200) *
        // 0.5 = area.Y + 100.
        int thumbY = area.Y + (int)((area.Height - thumbH) * posRatio);
        UiTextures.FillRect(sb, new Rectangle(area.Right - 8, thumbY, 4, thumbH), UiTheme.Accent);
    }
}
