/*
 * Maps each abstract input action to keyboard keys, mouse buttons and gamepad controls, and turns
 * those same mappings into on-screen prompt text. Keyboard bindings live in one shared table that
 * the held check and both describe methods read. Gamepad and mouse bindings are written twice:
 * once as state tests in GamepadHeld and MouseHeld, and once as text in GamepadLabel and
 * MouseLabel. Any edit to one side must be matched on the other, or prompts will no longer match
 * the controls. Each held check looks at one device only.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

namespace Melreren.Input;

public static class InputBindings
{
    /// <summary>
    /// Left-stick axis values whose magnitude is at most 0.35 are zeroed before the direction tests
    /// in GamepadHeld.
    /// </summary>
    public const float StickDeadzone = 0.35f;
    /// <summary>
    /// A trigger counts as held once its pressure reaches 0.4 on the 0 to 1 trigger scale.
    /// </summary>
    public const float TriggerThreshold = 0.4f;

    /// <summary>
    /// Keys can serve several actions: Escape maps to both Back and Pause, Space to Confirm and
    /// Jump, and W/Up to Up and Jump, so one press can satisfy several actions. The order of keys
    /// in each array is the order their labels appear in Describe.
    /// </summary>
    private static readonly Dictionary<InputAction, Keys[]> Keyboard = new()
    {
        [InputAction.Up] = new[] { Keys.W, Keys.Up },
        [InputAction.Down] = new[] { Keys.S, Keys.Down },
        [InputAction.Left] = new[] { Keys.A, Keys.Left },
        [InputAction.Right] = new[] { Keys.D, Keys.Right },
        [InputAction.Confirm] = new[] { Keys.Enter, Keys.Space },
        [InputAction.Back] = new[] { Keys.Escape, Keys.Back },
        [InputAction.Pause] = new[] { Keys.Escape, Keys.P },
        [InputAction.MoveLeft] = new[] { Keys.A, Keys.Left },
        [InputAction.MoveRight] = new[] { Keys.D, Keys.Right },
        [InputAction.Jump] = new[] { Keys.Space, Keys.W, Keys.Up },
        [InputAction.Dash] = new[] { Keys.LeftShift, Keys.RightShift, Keys.K },
        [InputAction.Attack] = new[] { Keys.J, Keys.X },
        [InputAction.Special] = new[] { Keys.L, Keys.C },
        [InputAction.Interact] = new[] { Keys.E },
        [InputAction.Protect] = new[] { Keys.H },
        [InputAction.SoulPull] = new[] { Keys.F },
        [InputAction.SoulShot] = new[] { Keys.Q },
        [InputAction.MatterReforge] = new[] { Keys.R }
    };

    public static bool KeyboardHeld(KeyboardState state, InputAction action)
    {
        // An action with no keyboard entry is never reported as held by the keyboard.
        if (!Keyboard.TryGetValue(action, out var keys)) return false;
        foreach (var k in keys)
            if (state.IsKeyDown(k)) return true;
        return false;
    }

    /// <summary>
    /// Only Protect and SoulPull have mouse bindings, and MouseLabel mirrors this mapping as text.
    /// </summary>
    public static bool MouseHeld(MouseState state, InputAction action) => action switch
    {
        InputAction.Protect => state.RightButton == ButtonState.Pressed,
        InputAction.SoulPull => state.MiddleButton == ButtonState.Pressed,
        _ => false
    };

    public static bool GamepadHeld(GamePadState state, InputAction action)
    {
        // A disconnected pad reports false for every action.
        if (!state.IsConnected) return false;
        var stick = state.ThumbSticks.Left;
        // For example, X = 0.3 becomes 0 and holds nothing, while X = 0.6 passes the deadzone and
        // also exceeds the 0.5 direction test, so Right is held.
        float sx = Math.Abs(stick.X) > StickDeadzone ? stick.X : 0f;
        float sy = Math.Abs(stick.Y) > StickDeadzone ? stick.Y : 0f;
        // Confirm and Jump share the A button, and the directional actions accept either the D-pad
        // or the stick.
        return action switch
        {
            InputAction.Up => state.DPad.Up == ButtonState.Pressed || sy > 0.5f,
            InputAction.Down => state.DPad.Down == ButtonState.Pressed || sy < -0.5f,
            InputAction.Left => state.DPad.Left == ButtonState.Pressed || sx < -0.5f,
            InputAction.Right => state.DPad.Right == ButtonState.Pressed || sx > 0.5f,
            InputAction.Confirm => state.Buttons.A == ButtonState.Pressed,
            InputAction.Back => state.Buttons.B == ButtonState.Pressed,
            InputAction.Pause => state.Buttons.Start == ButtonState.Pressed,
            InputAction.MoveLeft => state.DPad.Left == ButtonState.Pressed || sx < -0.5f,
            InputAction.MoveRight => state.DPad.Right == ButtonState.Pressed || sx > 0.5f,
            InputAction.Jump => state.Buttons.A == ButtonState.Pressed,
            InputAction.Dash => state.Buttons.X == ButtonState.Pressed,
            InputAction.Attack => state.Triggers.Right >= TriggerThreshold,
            InputAction.Special => state.Triggers.Left >= TriggerThreshold,
            InputAction.Interact => state.Buttons.Y == ButtonState.Pressed,
            InputAction.Protect => state.Buttons.LeftShoulder == ButtonState.Pressed,
            InputAction.SoulPull => state.Buttons.RightShoulder == ButtonState.Pressed,
            InputAction.SoulShot => state.Buttons.LeftStick == ButtonState.Pressed,
            InputAction.MatterReforge => state.Buttons.RightStick == ButtonState.Pressed,
            _ => false
        };
    }

    /// <summary>
    /// Builds a prompt from all keyboard labels in table order, then the gamepad label, then the
    /// mouse label. For example, Protect gives "H / LB / RMB" and Up gives "W / Up / Stick /
    /// D-Pad". Empty labels are skipped, so no stray separators appear.
    /// </summary>
    public static string Describe(InputAction action)
    {
        var parts = new List<string>();
        if (Keyboard.TryGetValue(action, out var keys))
        {
            foreach (var k in keys) parts.Add(KeyLabel(k));
        }
        var pad = new List<string>(parts);
        string gp = GamepadLabel(action);
        if (gp.Length > 0) pad.Add(gp);
        string mouse = MouseLabel(action);
        if (mouse.Length > 0) pad.Add(mouse);
        return string.Join(" / ", pad);
    }

    /// <summary>Mouse button label for actions that map to the mouse, else "".</summary>
    public static string MouseLabel(InputAction action) => action switch
    {
        InputAction.Protect => "RMB",
        InputAction.SoulPull => "MMB",
        _ => ""
    };

    /// <summary>
    /// Merges the keyboard labels of two actions without repeating any label. Shared gamepad text
    /// is shown once: MoveLeft with MoveRight gives "A / Left / D / Right / Stick / D-Pad". Mouse
    /// labels are not included, and b's gamepad label appears only when a has one.
    /// </summary>
    public static string DescribePair(InputAction a, InputAction b)
    {
        var parts = new List<string>();
        if (Keyboard.TryGetValue(a, out var ka))
            foreach (var k in ka) { var l = KeyLabel(k); if (!parts.Contains(l)) parts.Add(l); }
        if (Keyboard.TryGetValue(b, out var kb))
            foreach (var k in kb) { var l = KeyLabel(k); if (!parts.Contains(l)) parts.Add(l); }
        var pad = new List<string>(parts);
        string ga = GamepadLabel(a), gb = GamepadLabel(b);
        if (ga.Length > 0)
        {
            string gp = ga == gb ? ga : ga + " / " + gb;
            pad.Add(gp);
        }
        return string.Join(" / ", pad);
    }

    /// <summary>
    /// The left and right variants of each modifier collapse to one name. OEM keys show their
    /// characters, and every other key uses its enum name, e.g. Keys.Enter gives "Enter".
    /// </summary>
    public static string KeyLabel(Keys key) => key switch
    {
        Keys.LeftShift or Keys.RightShift => "Shift",
        Keys.LeftControl or Keys.RightControl => "Ctrl",
        Keys.LeftAlt or Keys.RightAlt => "Alt",
        Keys.OemTilde => "`~",
        Keys.OemMinus => "- _",
        Keys.OemPlus => "= +",
        Keys.OemOpenBrackets => "[ {",
        Keys.OemCloseBrackets => "] }",
        Keys.OemBackslash => "\\ |",
        Keys.OemSemicolon => "; :",
        Keys.OemQuotes => "' @",
        Keys.OemComma => ", <",
        Keys.OemPeriod => ". >",
        Keys.OemQuestion => "/ ?",
        _ => key.ToString()
    };

    /// <summary>
    /// Text counterpart of GamepadHeld. All six directional actions share the label "Stick /
    /// D-Pad".
    /// </summary>
    public static string GamepadLabel(InputAction action) => action switch
    {
        InputAction.Confirm => "A",
        InputAction.Back => "B",
        InputAction.Pause => "Start",
        InputAction.Jump => "A",
        InputAction.Dash => "X",
        InputAction.Attack => "RT",
        InputAction.Special => "LT",
        InputAction.Interact => "Y",
        InputAction.Protect => "LB",
        InputAction.SoulPull => "RB",
        InputAction.SoulShot => "L3",
        InputAction.MatterReforge => "R3",
        InputAction.Up or InputAction.Down or InputAction.Left or InputAction.Right
            or InputAction.MoveLeft or InputAction.MoveRight => "Stick / D-Pad",
        _ => ""
    };
}
