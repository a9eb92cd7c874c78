/*
 * A menu control that holds an index into a fixed string array. Left and right input step the
 * index with wrap-around, and every change goes through Set, which normalises the index and fires
 * OnChanged only on an actual change.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

// Horizontal option selector — value lives here, container just lays it out.
public class Selector : ValueControl
{
    public string[] Options { get; init; }
    public int Index { get; private set; }
    public Action<int>? OnChanged { get; set; }

    public Selector(string[] options, int index)
    {
        Options = options;
        // The constructor clamps rather than wraps, so 5 with three options becomes 2. Set, by
        // contrast, would wrap it to 2 as well but would turn 4 into 1.
        Index = Math.Clamp(index, 0, options.Length - 1);
    }

    public static Selector For(string[] options, int index, Action<int> onChanged = null!)
        => new(options, index) { OnChanged = onChanged };

    // Left/right arrows step the selection, wrapping around at both ends.
    protected override void UpdateValue(Input.InputManager input)
    {
        // Adding Length before the modulo keeps the result non-negative. At index 0 with three
        // options this gives (0 - 1 + 3) % 3 = 2.
        if (input.WasPressed(Input.InputAction.MoveLeft)) { Set((Index - 1 + Options.Length) % Options.Length); return; }
        if (input.WasPressed(Input.InputAction.MoveRight)) { Set((Index + 1) % Options.Length); }
    }

    public void Set(int i)
    {
        // Double modulo maps any int, negative included, into range. With three options, -1 gives
        // ((-1 % 3) + 3) % 3 = 2 and 7 gives 1.
        int next = ((i % Options.Length) + Options.Length) % Options.Length;
        // An unchanged index returns early, so OnChanged never fires redundantly.
        if (next == Index) return;
        Index = next;
        OnChanged?.Invoke(Index);
    }

    public override void Draw(SpriteBatch sb, UiTheme theme)
    {
        string cur = Options[Index];
        Vector2 sz = theme.Small.MeasureString(cur);
        float y = Bounds.Y + (Bounds.Height - sz.Y) / 2f;
        // The text is right-aligned 26 px from the right edge. This leaves room for ">" at Right -
        // 10, while "<" sits 22 px left of the text, so the arrows follow the text's width.
        float x = Bounds.Right - 26 - sz.X;
        Color arrow = Focused ? UiTheme.Accent : new Color(148, 150, 162, 150);
        sb.DrawString(theme.Small, "<", new Vector2(x - 22, y), arrow);
        sb.DrawString(theme.Small, cur, new Vector2(x, y), Focused ? UiTheme.Text : UiTheme.TextDim);
        sb.DrawString(theme.Small, ">", new Vector2(Bounds.Right - 10, y), arrow);
    }
}
