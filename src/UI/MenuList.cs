/*
 * A vertical menu of rows, some of them headers, with an optional value control per row. Each
 * Update first repairs an invalid selection, then applies up/down keys, the mouse wheel and mouse
 * hover or click, then refreshes every control's bounds, focus and enabled state and passes input
 * to the selected row's control only. Back and confirm are handled last. Selected and the pixel
 * scroll offset are shared state: RowRect reads both, and KeepInView and Scroll keep the offset
 * inside the list so the selection stays on screen.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;

namespace Melreren.UI;

/// <summary>One menu row: a header when IsHeader, else a selectable label with an optional value control.</summary>
public class MenuItem
{
    public string Label { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public Action? OnSelect { get; set; }
    public ValueControl? Control { get; set; }
    public bool IsHeader { get; set; }

    /// <summary>
    /// Headers are never selectable, and AddHeader also disables them.
    /// </summary>
    public bool Selectable => Enabled && !IsHeader;
}

/// <summary>
/// Vertical keyboard/mouse/gamepad menu. Up/down move over selectable rows, confirm or a click
/// activates, back calls OnBack; the selected row's control is focused. Rows that outgrow Bounds
/// scroll to keep the selection in view.
/// </summary>
public class MenuList : UIElement
{
    public List<MenuItem> Items { get; } = new();
    public int RowHeight { get; set; } = 64;
    /// <summary>
    /// Stays -1 until SelectFirst runs, and again whenever no row is selectable.
    /// </summary>
    public int Selected { get; private set; } = -1;
    public Action<Rectangle?>? OnSelectionChanged { get; set; }
    public Action<Rectangle?>? OnActivate { get; set; }
    public Action? OnBack { get; set; }

    /// <summary>
    /// A pixel offset that RowRect subtracts from each row's Y; Scroll keeps it between 0 and the
    /// overflow height.
    /// </summary>
    private int _scroll;

    public void Add(string label, Action? onSelect, ValueControl? control = null, bool enabled = true)
        => Items.Add(new MenuItem { Label = label, OnSelect = onSelect, Control = control, Enabled = enabled });

    public void AddHeader(string label) => Items.Add(new MenuItem { Label = label, IsHeader = true, Enabled = false });

    public void SelectFirst()
    {
        // FindIndex gives -1 when no row qualifies, and KeepInView then leaves the scroll at 0.
        Selected = Items.FindIndex(i => i.Selectable);
        _scroll = 0;
        KeepInView();
    }

    /// <summary>The selected row in reference space, or null when nothing is selectable.</summary>
    public Rectangle? ActiveRowRect()
        => Selected >= 0 && Selected < Items.Count ? RowRect(Selected) : null;

    /// <summary>
    /// With Bounds.Y 100, RowHeight 64 and a scroll of 64, row 3 sits at Y = 100 + 192 - 64 = 228.
    /// </summary>
    private Rectangle RowRect(int index) => new(Bounds.X, Bounds.Y + index * RowHeight - _scroll, Bounds.Width, RowHeight);

    private bool RowVisible(int index)
    {
        var r = RowRect(index);
        // A row counts only when it lies wholly inside Bounds, so partly clipped rows neither draw
        // nor take hover or clicks.
        return r.Y >= Bounds.Y && r.Bottom <= Bounds.Bottom;
    }

    public override void Update(float dt, InputManager input, UiTransform tf)
    {
        base.Update(dt, input, tf);
        if (!Visible || !Enabled) return;
        // Re-picks the first selectable row when the list has changed, shrunk or disabled the
        // selected row.
        if (Selected < 0 || Selected >= Items.Count || !Items[Selected].Selectable) SelectFirst();

        if (input.WasPressed(InputAction.Up)) Move(-1);
        else if (input.WasPressed(InputAction.Down)) Move(1);

        // A positive wheel delta scrolls one row toward the top; scrolling never moves the
        // selection.
        if (input.MouseWheelDelta != 0 && Hovered) Scroll(-Math.Sign(input.MouseWheelDelta) * RowHeight);

        var mouse = tf.WindowToRef(input.MousePosition);
        int hoverRow = -1;
        if (Hovered)
            for (int i = 0; i < Items.Count; i++)
                if (Items[i].Selectable && RowVisible(i) && RowRect(i).Contains((int)mouse.X, (int)mouse.Y)) { hoverRow = i; break; }
        // Only left clicks change the selection; merely hovering a row leaves Selected where it
        // is.
        if (hoverRow >= 0 && hoverRow != Selected && input.MouseLeftPressed) Select(hoverRow);

        for (int i = 0; i < Items.Count; i++)
        {
            var c = Items[i].Control;
            if (c is null) continue;
            // Each control gets its row rectangle every frame, so controls follow scrolling.
            c.Bounds = RowRect(i);
            c.Focused = i == Selected;
            c.Enabled = Items[i].Enabled;
        }
        // Only the focused control is updated, so the others take neither hover nor left/right
        // input.
        if (Selected >= 0) Items[Selected].Control?.Update(dt, input, tf);

        // Back is checked first and returns, so back and confirm pressed in the same frame only
        // call OnBack.
        if (input.WasPressed(InputAction.Back)) { OnBack?.Invoke(); return; }
        // A click on another row has already moved Selected to it, so one click both selects and
        // activates that row.
        if (Selected >= 0 && (input.WasPressed(InputAction.Confirm) || (hoverRow == Selected && input.MouseLeftPressed)))
        {
            var item = Items[Selected];
            // OnActivate receives the row's rectangle before OnSelect runs, since OnSelect may
            // change Items.
            OnActivate?.Invoke(ActiveRowRect());
            item.OnSelect?.Invoke();
        }
    }

    private void Move(int dir)
    {
        if (Items.Count == 0) return;
        // Stops at either end without wrapping, skipping headers and disabled rows; when none is
        // found the selection stays put.
        for (int i = Selected + dir; i >= 0 && i < Items.Count; i += dir)
            if (Items[i].Selectable) { Select(i); return; }
    }

    private void Select(int index)
    {
        Selected = index;
        KeepInView();
        OnSelectionChanged?.Invoke(ActiveRowRect());
    }

    private void Scroll(int by)
    {
        // Ten rows of 64 in a Bounds 448 high give max = 640 - 448 = 192; a list that fits gives
        // 0.
        int max = Math.Max(0, Items.Count * RowHeight - Bounds.Height);
        _scroll = Math.Clamp(_scroll + by, 0, max);
    }

    private void KeepInView()
    {
        if (Selected < 0) return;
        // The header just above a selection is brought into view with it.
        int top = Selected * RowHeight - (Selected > 0 && Items[Selected - 1].IsHeader ? RowHeight : 0);
        int bottom = (Selected + 1) * RowHeight;
        // The offset changes only when the row is out of view, by the least amount that shows it.
        if (top < _scroll) _scroll = top;
        else if (bottom > _scroll + Bounds.Height) _scroll = bottom - Bounds.Height;
        // Scroll(0) clamps the new offset into range, so a selection near the end never scrolls
        // past the last row.
        Scroll(0);
    }

    public override void Draw(SpriteBatch sb, UiTheme theme)
    {
        if (!Visible) return;
        for (int i = 0; i < Items.Count; i++)
        {
            if (!RowVisible(i)) continue;
            var item = Items[i];
            var r = RowRect(i);
            if (item.IsHeader)
            {
                var hs = theme.Small.MeasureString(item.Label);
                sb.DrawString(theme.Small, item.Label, new Vector2(r.X + 16, r.Bottom - hs.Y - 8), UiTheme.Accent);
                UiTextures.FillRect(sb, new Rectangle(r.X + 16, r.Bottom - 4, r.Width - 32, 1), UiTheme.AccentSoft);
                continue;
            }
            bool selected = i == Selected;
            if (selected)
                UiTextures.Panel(sb, new Rectangle(r.X, r.Y + 4, r.Width, r.Height - 8), new Color(32, 58, 53, 200), UiTheme.Accent);
            // Disabled rows draw at half the dim colour; the selected row draws in full text
            // colour.
            Color color = !item.Enabled ? UiTheme.TextDim * 0.5f : selected ? UiTheme.Text : UiTheme.TextDim;
            var font = item.Control is null ? theme.Body : theme.Small;
            var size = font.MeasureString(item.Label);
            // Rows without a control centre their label; rows with one start it at the left so the
            // value has room on the right.
            float x = item.Control is null ? r.X + (r.Width - size.X) / 2f : r.X + 24;
            sb.DrawString(font, item.Label, new Vector2(x, r.Y + (r.Height - size.Y) / 2f), color);
            if (item.Control is not null)
            {
                // Update returns before syncing bounds while the menu is disabled, so Draw sets
                // them too, keeping the value on its row.
                item.Control.Bounds = r;
                item.Control.Draw(sb, theme);
            }
        }
    }
}
