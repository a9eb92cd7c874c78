using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;

namespace Melreren.UI;

/// <summary>
/// A value shown at the right of a menu row; the row's menu focuses it, and only then does it
/// take left/right input.
/// </summary>
public abstract class ValueControl : UIElement
{
    public bool Focused { get; set; }

    public override void Update(float dt, InputManager input, UiTransform tf)
    {
        base.Update(dt, input, tf);
        if (Focused && Enabled) UpdateValue(input);
    }

    protected virtual void UpdateValue(InputManager input) { }

    /// <summary>Draws the value right-aligned in Bounds, as Selector does.</summary>
    protected void DrawValue(SpriteBatch sb, UiTheme theme, string value)
    {
        Vector2 sz = theme.Small.MeasureString(value);
        sb.DrawString(theme.Small, value, new Vector2(Bounds.Right - 26 - sz.X, Bounds.Y + (Bounds.Height - sz.Y) / 2f),
            Focused ? UiTheme.Text : UiTheme.TextDim);
    }
}

/// <summary>An on/off row value; left, right or confirm flips it.</summary>
public class Toggle : ValueControl
{
    public bool Value { get; private set; }
    public Action<bool>? OnChanged { get; set; }

    public static Toggle For(bool value, Action<bool> onChanged) => new() { Value = value, OnChanged = onChanged };

    protected override void UpdateValue(InputManager input)
    {
        if (input.WasPressed(InputAction.MoveLeft) || input.WasPressed(InputAction.MoveRight) || input.WasPressed(InputAction.Confirm))
        {
            Value = !Value;
            OnChanged?.Invoke(Value);
        }
    }

    public override void Draw(SpriteBatch sb, UiTheme theme) => DrawValue(sb, theme, Value ? "ON" : "OFF");
}

/// <summary>A stepped number between Min and Max; left/right move it one Step.</summary>
public class Slider : ValueControl
{
    public float Value { get; private set; }
    public float Min { get; init; }
    public float Max { get; init; }
    public float Step { get; init; }
    public Action<float>? OnChanged { get; set; }

    public static Slider For(float value, float min, float max, float step, Action<float> onChanged)
        => new() { Min = min, Max = max, Step = step, Value = Math.Clamp(value, min, max), OnChanged = onChanged };

    protected override void UpdateValue(InputManager input)
    {
        int dir = input.WasPressed(InputAction.MoveLeft) ? -1 : input.WasPressed(InputAction.MoveRight) ? 1 : 0;
        if (dir == 0) return;
        // Snaps to the step grid from Min, so repeated steps don't drift.
        float next = Math.Clamp(Min + MathF.Round((Value + dir * Step - Min) / Step) * Step, Min, Max);
        if (next == Value) return;
        Value = next;
        OnChanged?.Invoke(Value);
    }

    public override void Draw(SpriteBatch sb, UiTheme theme)
    {
        const int barW = 180;
        int x = Bounds.Right - 96 - barW, y = Bounds.Center.Y - 3;
        float frac = Max > Min ? (Value - Min) / (Max - Min) : 0f;
        UiTextures.FillRect(sb, new Rectangle(x, y, barW, 6), UiTheme.PanelBorder);
        UiTextures.FillRect(sb, new Rectangle(x, y, (int)(barW * frac), 6), Focused ? UiTheme.Accent : UiTheme.TextDim);
        DrawValue(sb, theme, Max <= 1f ? $"{Value * 100f:0}%" : $"{Value:0.0}");
    }
}

/// <summary>A display-only row value.</summary>
public class TextControl : ValueControl
{
    public string Text { get; set; }

    public TextControl(string text) => Text = text;

    public override void Draw(SpriteBatch sb, UiTheme theme) => DrawValue(sb, theme, Text);
}
