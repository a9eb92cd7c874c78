using System;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Melreren.Input;

/// <summary>Keyboard + mouse + gamepad wrapped with one-frame "pressed" detection and the
/// LastInputSource tracker that drives the on-screen prompt swap.
///
/// The mouse cursor is disabled while the gamepad is in use. MouseState is still read, but
/// MousePosition returns an off-screen sentinel that no existing UI Rectangle.Contains can
/// ever match — hovers and clicks are dead until the gamepad goes quiet.</summary>
public class InputManager
{
    public bool GamepadConnected     => _gpCur.IsConnected;
    /// <summary>True only on the one update where a previously-connected pad is no longer connected.</summary>
    public bool GamepadDisconnected  { get; private set; }
    /// <summary>True only on the one update where a previously-disconnected pad is connected again.</summary>
    public bool GamepadReconnected   { get; private set; }
    /// <summary>The source of the most-recent recognised press. Drives the prompt-set swap.
    /// Updated in <see cref="Update(float)"/>.</summary>
    public InputSource LastInputSource { get; private set; }

    /// <summary>True while a connected gamepad has seen input within the last <see cref="GamepadUseWindow"/> seconds.</summary>
    public bool GamepadInUse => _gpCur.IsConnected && _gpUseTimer > 0f;

    /// <summary>True while the mouse cursor should be rendered and UI/combat clicks should fire.</summary>
    public bool MouseEnabled => !GamepadInUse;

    private KeyboardState _kbPrev, _kbCur;
    private MouseState    _msPrev, _msCur;
    private GamePadState  _gpPrev, _gpCur;
    // Mouse-button EDGES are detected off-thread, independent of the update rate (see sampler below),
    // so a press shorter than one Update interval is not missed. The sampler counts ALL
    // released→pressed transitions since last frame; multiple clicks in one frame are merged to one.
    private int _latchedLmbEdge;
    private int _latchedRmbEdge;
    private Thread? _samplerThread;
    private volatile bool _samplerStopped;

    /// <summary>How long after the last gamepad motion/button-press the cursor stays hidden before
    /// it reappears (prevents the snap-back ping-pong that rapid back-and-forth input causes).</summary>
    public const float GamepadUseWindow = 2.0f;
    private float _gpUseTimer;
    private bool  _leftEdgeThisFrame, _rightEdgeThisFrame;

    /// <summary>Off-screen sentinel. Anything doing `rect.Contains(Input.MousePosition)` against a
    /// real pixel rect (every menu/HUD button) will fail when the cursor isn't real; anything doing
    /// distance math will see a huge value, also dead.</summary>
    private static readonly Vector2 MouseDisabledPos = new(-10000f, -10000f);

    /// <summary>
    /// While the gamepad is in use the real cursor is ignored and the off-screen sentinel is
    /// returned.
    /// </summary>
    public Vector2 MousePosition => MouseEnabled
        ? new Vector2(_msCur.X, _msCur.Y)
        : MouseDisabledPos;

    public bool    MouseLeftPressed       => MouseEnabled && _leftEdgeThisFrame;
    public bool    MouseLeftHeld          => MouseEnabled && _msCur.LeftButton  == ButtonState.Pressed;
    public bool    MouseRightPressed      => MouseEnabled && _rightEdgeThisFrame;
    public bool    MouseRightHeld         => MouseEnabled && _msCur.RightButton == ButtonState.Pressed;
    public int     MouseWheelDelta        { get; private set; }

    /// <summary>Append typed text.</summary>
    public void AddText(string text) => _text.Append(text);

    /// <summary>Drain and clear the typed text accumulated since the last call.</summary>
    public string ConsumeText()
    {
        // Read then clear leaves the buffer empty, so each typed character is handed out once.
        string s = _text.ToString();
        _text.Clear();
        return s;
    }

    private readonly StringBuilder _text = new();

    public void Update(float dt)
    {
        // The sampler thread is started lazily on the first parameterless Update and only once;
        // the snapshot overload used alone never starts it.
        StartSampler();
        // Exchange reads and zeroes the sampler's count in one atomic step, so an edge counted
        // between the read and the reset is never lost; any count above zero becomes a single
        // press.
        int lmb = System.Threading.Interlocked.Exchange(ref _latchedLmbEdge, 0);   // accumulated edges since last frame
        int rmb = System.Threading.Interlocked.Exchange(ref _latchedRmbEdge, 0);
        Update(dt, Keyboard.GetState(), Mouse.GetState(), GamePad.GetState(0), lmb > 0, rmb > 0);
    }

    /// <summary>Background thread that latches the moment a left/right mouse button transitions
    /// released→pressed — independent of the game's update rate. The thread counts EVERY transition
    /// since the last frame; Update merges multiple into one. Sleep(2) caps CPU use.</summary>
    private void StartSampler()
    {
        if (_samplerThread != null) return;
        var t = new Thread(SamplerLoop) { IsBackground = true, Name = "InputMouseEdgeSampler" };
        _samplerThread = t; t.Start();
    }

    private void SamplerLoop()
    {
        // The first sample only seeds the previous state, so a button already down when the thread
        // starts is not counted as a press.
        var prev = Mouse.GetState();
        while (!_samplerStopped)
        {
            // Polls about every 2 ms, so a click held for a few milliseconds is still seen even
            // when frames are much longer.
            Thread.Sleep(2);
            var cur = Mouse.GetState();
            if (cur.LeftButton  == ButtonState.Pressed && prev.LeftButton  == ButtonState.Released)
                System.Threading.Interlocked.Increment(ref _latchedLmbEdge);
            if (cur.RightButton == ButtonState.Pressed && prev.RightButton == ButtonState.Released)
                System.Threading.Interlocked.Increment(ref _latchedRmbEdge);
            prev = cur;
        }
    }

    /// <summary>Stops the sampler and waits for its thread to end, so it is out of Mouse.GetState
    /// before SDL shuts down.</summary>
    public void StopSampler()
    {
        _samplerStopped = true;
        _samplerThread?.Join();
    }

    /// <summary>Advances one frame from the given snapshots.
    ///
    /// `latchedLmbEdge`/`latchedRmbEdge` are sub-frame mouse-down edges detected by the background
    /// sampler; they count as a press even when the button is already up again in the snapshot.</summary>
    public void Update(float dt, KeyboardState keyboard, MouseState mouse, GamePadState gamepad,
                       bool latchedLmbEdge = false, bool latchedRmbEdge = false)
    {
        // Current snapshots must move to previous before the new ones are stored; every edge test
        // below compares the two.
        _kbPrev = _kbCur; _msPrev = _msCur; _gpPrev = _gpCur;
        _kbCur  = keyboard;
        _msCur  = mouse;
        _gpCur  = gamepad;

        // The snapshot edge and the latched edge are ORed, so a click that began and ended between
        // frames still counts. A latched edge counts only while the previous snapshot had the
        // button up, so a press the snapshots already saw is not counted again a frame later.
        _leftEdgeThisFrame  = _msPrev.LeftButton  == ButtonState.Released && (_msCur.LeftButton  == ButtonState.Pressed || latchedLmbEdge);
        _rightEdgeThisFrame = _msPrev.RightButton == ButtonState.Released && (_msCur.RightButton == ButtonState.Pressed || latchedRmbEdge);

        // Both flags are recomputed every update, so each stays true for exactly one frame.
        GamepadDisconnected = _gpPrev.IsConnected && !_gpCur.IsConnected;
        GamepadReconnected  = !_gpPrev.IsConnected && _gpCur.IsConnected;

        // Any held button or deflected stick refills the window to 2 s; otherwise it drains by dt
        // and clamps at 0, so the cursor returns 2 s after the pad goes idle.
        if (_gpCur.IsConnected && AnyGamepadInputActive(_gpCur))
            _gpUseTimer = GamepadUseWindow;
        else if (_gpUseTimer > 0f)
            _gpUseTimer = Math.Max(0f, _gpUseTimer - dt);

        // Scroll-wheel delta — only while the mouse is enabled. The gamepad-in-use case returns 0
        // so a stray wheel turn during a controller session is ignored.
        MouseWheelDelta = MouseEnabled
            ? _msCur.ScrollWheelValue - _msPrev.ScrollWheelValue
            : 0;

        // Source classification for the prompt swap. Keyboard wins if any key is fresh; otherwise
        // mouse if there was a click; otherwise gamepad on a fresh button press. When none of these
        // fire, the previous source is kept.
        if (AnyKeyPressed())                                            LastInputSource = InputSource.Keyboard;
        else if (MouseLeftPressed)                                      LastInputSource = InputSource.Mouse;
        else if (_gpCur.IsConnected && AnyGamepadButtonPressed())       LastInputSource = InputSource.Gamepad;
    }

    /// <summary>True if any face, menu, shoulder or stick button went from released to pressed.</summary>
    private static bool AnyGamepadButtonPressed(GamePadState cur, GamePadState prev) =>
        (cur.Buttons.A == ButtonState.Pressed && prev.Buttons.A == ButtonState.Released) ||
        (cur.Buttons.B == ButtonState.Pressed && prev.Buttons.B == ButtonState.Released) ||
        (cur.Buttons.X == ButtonState.Pressed && prev.Buttons.X == ButtonState.Released) ||
        (cur.Buttons.Y == ButtonState.Pressed && prev.Buttons.Y == ButtonState.Released) ||
        (cur.Buttons.Back == ButtonState.Pressed && prev.Buttons.Back == ButtonState.Released) ||
        (cur.Buttons.Start == ButtonState.Pressed && prev.Buttons.Start == ButtonState.Released) ||
        (cur.Buttons.LeftShoulder == ButtonState.Pressed && prev.Buttons.LeftShoulder == ButtonState.Released) ||
        (cur.Buttons.RightShoulder == ButtonState.Pressed && prev.Buttons.RightShoulder == ButtonState.Released) ||
        (cur.Buttons.LeftStick == ButtonState.Pressed && prev.Buttons.LeftStick == ButtonState.Released) ||
        (cur.Buttons.RightStick == ButtonState.Pressed && prev.Buttons.RightStick == ButtonState.Released);

    /// <summary>
    /// The connection check is repeated here so this overload stays false for a disconnected pad
    /// whatever the caller checks.
    /// </summary>
    private bool AnyGamepadButtonPressed() =>
        _gpCur.IsConnected && AnyGamepadButtonPressed(_gpCur, _gpPrev);

    /// <summary>True while any gamepad button is held, either stick is past the deadzone, or either
    /// trigger is past the digital threshold. Drives the gamepad-input debounce timer so the
    /// cursor stays hidden through ordinary continuous-stick play.</summary>
    private static bool AnyGamepadInputActive(GamePadState s)
    {
        var b = s.Buttons;
        // Held state, not edges: a button kept down keeps the cursor hidden.
        if (b.A == ButtonState.Pressed || b.B == ButtonState.Pressed || b.X == ButtonState.Pressed || b.Y == ButtonState.Pressed ||
            b.Back == ButtonState.Pressed || b.Start == ButtonState.Pressed ||
            b.LeftShoulder == ButtonState.Pressed || b.RightShoulder == ButtonState.Pressed ||
            b.LeftStick == ButtonState.Pressed || b.RightStick == ButtonState.Pressed) return true;
        var ls = s.ThumbSticks.Left; var rs = s.ThumbSticks.Right;
        // Stick axes are tested separately, so a diagonal of 0.3,0.3 (length about 0.42) still
        // counts as idle.
        const float dead = 0.35f;
        if (Math.Abs(ls.X) > dead || Math.Abs(ls.Y) > dead) return true;
        if (Math.Abs(rs.X) > dead || Math.Abs(rs.Y) > dead) return true;
        // Triggers use >= 0.4 while sticks use > 0.35; a trigger at exactly 0.4 counts as active.
        return s.Triggers.Left >= 0.4f || s.Triggers.Right >= 0.4f;
    }

    /// <summary>True while any input bound to the action is held. Mouse bindings count only while
    /// the mouse is enabled.</summary>
    public bool IsHeld(InputAction action) =>
        InputBindings.KeyboardHeld(_kbCur, action) || InputBindings.GamepadHeld(_gpCur, action) || (MouseEnabled && InputBindings.MouseHeld(_msCur, action));

    /// <summary>True on the FIRST frame the action is in pressed state via any bound input.</summary>
    public bool WasPressed(InputAction action) =>
        (InputBindings.KeyboardHeld(_kbCur, action) && !InputBindings.KeyboardHeld(_kbPrev, action)) ||
        (InputBindings.GamepadHeld(_gpCur, action)  && !InputBindings.GamepadHeld(_gpPrev, action)) ||
        (MouseEnabled && InputBindings.MouseHeld(_msCur, action) && !InputBindings.MouseHeld(_msPrev, action));

    /// <summary>One-frame falling edge of the action.</summary>
    public bool WasReleased(InputAction action) =>
        (!InputBindings.KeyboardHeld(_kbCur, action) &&  InputBindings.KeyboardHeld(_kbPrev, action)) ||
        (!InputBindings.GamepadHeld(_gpCur, action)  &&  InputBindings.GamepadHeld(_gpPrev, action)) ||
        (MouseEnabled && !InputBindings.MouseHeld(_msCur, action) &&  InputBindings.MouseHeld(_msPrev, action));

    /// <summary>Per-key edge accessor for UI call sites that want one specific key rather than an action.</summary>
    public bool WasKeyPressed(Keys key) => _kbPrev.IsKeyDown(key) == false && _kbCur.IsKeyDown(key);

    /// <summary>True on the FIRST frame any key is down, regardless of which action that key maps to.</summary>
    public bool AnyKeyPressed()
    {
        // Scans every Keys value each call, so its cost grows with the enum size rather than with
        // the keys held.
        foreach (Keys k in Enum.GetValues(typeof(Keys)))
            if (_kbCur.IsKeyDown(k) && !_kbPrev.IsKeyDown(k)) return true;
        return false;
    }
}
