/*
 * Provides a clickable rectangular button for the creator UI. Update reads the mouse, records
 * hover and press flags and invokes OnClick. Draw picks colours from those flags and draws the
 * fill, outline, selection bar and centred label. Draw only sees the flags from the most recent
 * Update, so calling Update before Draw each frame keeps the visuals in step with input.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Creator.UI
{
    public sealed class CreatorButton
    {
        public Rectangle Rect { get; set; }

        public string Label { get; set; } = "";

        public string? Tooltip { get; set; }

        public Action? OnClick { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Visible { get; set; } = true;

        public bool Selected { get; set; }

        /// <summary>
        /// Hover and press flags written only by Update and read by Draw and IsHovered.
        /// </summary>
        private bool _hovered;
        private bool _pressed;

        public void Update(InputManager input, UiTransform tf)
        {
            // A hidden or disabled button clears both flags, so it shows no stale hover or pressed
            // look and never fires OnClick.
            if (!Visible || !Enabled)
            {
                _hovered = false;
                _pressed = false;
                return;
            }

            // The mouse is mapped from window space into the space Rect uses before the hit test.
            var p = tf.WindowToRef(input.MousePosition);
            _hovered = Rect.Contains(p);
            _pressed = _hovered && input.MouseLeftHeld;
            // The click fires on the frame the button goes down over the rectangle, not on
            // release.
            if (input.MouseLeftPressed && _hovered) OnClick?.Invoke();
        }

        public void Draw(SpriteBatch sb, UiTheme theme, SpriteFont? font = null)
        {
            if (!Visible) return;
            var f = font ?? theme.Body;

            Color fill;
            Color border;
            Color text;

            // Branch order sets priority: disabled beats selected, selected beats pressed, pressed
            // beats hovered, and the last branch is the idle look.
            if (!Enabled)
            {
                fill = new Color(30, 32, 42, 180);
                border = new Color(50, 52, 64);
                text = UiTheme.TextDim;
            }
            else if (Selected)
            {
                fill = new Color(UiTheme.Accent, 40);
                border = UiTheme.Accent;
                text = UiTheme.SoulGlow;
            }
            else if (_pressed)
            {
                fill = new Color(40, 44, 58, 235);
                border = UiTheme.Accent;
                text = UiTheme.Text;
            }
            else if (_hovered)
            {
                fill = new Color(36, 40, 54, 235);
                border = new Color(UiTheme.PanelBorder, 180);
                text = UiTheme.Text;
            }
            else
            {
                fill = new Color(28, 30, 42, 220);
                border = UiTheme.PanelBorder;
                text = Enabled ? UiTheme.Text : UiTheme.TextDim;
            }

            UiTextures.FillRect(sb, Rect, fill);
            UiTextures.OutlineRect(sb, Rect, 1, border);

            // Selected: left accent bar
            if (Selected)
            {
                var barRect = new Rectangle(Rect.Left, Rect.Top, 3, Rect.Height);
                UiTextures.FillRect(sb, barRect, UiTheme.Accent);
            }

            // Centring uses the measured label size, so a label wider than Rect starts left of the
            // rectangle and spills past both sides.
            var size = f.MeasureString(Label);
            var pos = new Vector2(
                Rect.X + (Rect.Width - size.X) / 2f,
                Rect.Y + (Rect.Height - size.Y) / 2f);
            sb.DrawString(f, Label, pos, text);
        }

        public bool IsHovered => _hovered;
    }
}
