/*
 * A modal overlay that collects one text field and a six-digit PIN, filters each keystroke by
 * mode, and passes the values to a callback rather than sending them anywhere. Update runs only
 * while Open and ignores input for the first 0.15 seconds. After that it either waits on the
 * recovery-code page, ignores input while Working, or edits the focused field and submits on
 * Enter. The owner calls Show to reset and open the panel. It sets Working and StatusMessage
 * around its own request, and may call ShowRecovery to switch pages or Dismiss to hide silently.
 * Draw renders the same state.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// In-game overlay for the creator portal. Three modes share one panel:
///  - Login: <see cref="Mode.Login"/> (username + PIN)
///  - Register: <see cref="Mode.Register"/> (username + new PIN; on success the
///    screen displays the returned recovery code)
///  - Recover: <see cref="Mode.Recover"/> (recovery code + new PIN)
/// The overlay does not perform network I/O itself - it captures a form and calls
/// <see cref="OnSubmit"/>, so the calling screen owns the async/storage logic.
/// </summary>
public class CreatorAuthPanel : UIElement
{
    public enum Mode { Login, Register, Recover }

    /// <summary>
    /// Receives the mode, the trimmed first field and the PIN, and fires only after ValidFor
    /// passes; the panel leaves Working for the caller to set while its request runs.
    /// </summary>
    public System.Action<Mode, string, string> OnSubmit;
    /// <summary>
    /// Raised only from Close, on a Back press in the form; Dismiss, including leaving the recovery
    /// page, hides the panel without raising it.
    /// </summary>
    public System.Action OnClosed;

    public bool Open { get; private set; }
    public Mode CurrentMode { get; private set; }

    /// <summary>0 = username/code field, 1 = PIN field.</summary>
    public int FocusedField { get; private set; }

    /// <summary>
    /// While true, Update ignores all form input and Draw shows "working..." in place of the key
    /// hint.
    /// </summary>
    public bool Working { get; set; }

    /// <summary>
    /// Holds the username in Login and Register, and the recovery code in Recover; filtering,
    /// length limit, label and validation all follow CurrentMode.
    /// </summary>
    public string FieldA { get; private set; } = "";
    public string Pin { get; private set; } = "";
    public string StatusMessage { get; set; } = "";

    /// <summary>Non-null when a register succeeded and the recovery code should be shown.</summary>
    public string RecoveryCode { get; private set; }

    public const int MaxUsernameLength = 32;
    public const int PinLength = 6;
    /// <summary>
    /// In Recover mode the trimmed code must be exactly this long, not merely at most.
    /// </summary>
    public const int MaxRecoveryCodeLength = 23;

    /// <summary>
    /// Seconds since Show, advanced only in Update; it gates the input delay and drives the caret
    /// blink in DrawBox.
    /// </summary>
    private float _openTime;

    public CreatorAuthPanel()
    {
        Bounds = new Rectangle(580, 330, 760, 430);
    }

    /// <summary>
    /// Clears every field and any recovery code, so reopening always starts on an empty form in
    /// field 0.
    /// </summary>
    public void Show(Mode mode, string statusMessage = "")
    {
        CurrentMode = mode;
        FieldA = "";
        Pin = "";
        FocusedField = 0;
        Working = false;
        StatusMessage = statusMessage;
        RecoveryCode = null;
        Open = true;
        _openTime = 0f;
    }

    /// <summary>
    /// Leaves Open and CurrentMode unchanged, so it swaps to the code page only while the panel is
    /// already showing.
    /// </summary>
    public void ShowRecovery(string code)
    {
        RecoveryCode = code;
        Working = false;
        StatusMessage = "";
    }

    private void Close()
    {
        if (!Open)
            return;
        Open = false;
        OnClosed?.Invoke();
    }

    /// <summary>Hide the panel without firing OnClosed (used when the screen owns the switch).</summary>
    public void Dismiss()
    {
        if (!Open)
            return;
        Open = false;
    }

    public override void Update(float dt, InputManager input, UiTransform tf)
    {
        base.Update(dt, input, tf);
        if (!Open)
            return;
        _openTime += dt;

        // The same tap that opens the panel also lands in this Update (the panel is
        // appended to the screen's element list and gets a pass in the same frame),
        // which would dismiss it on the very next frame. Wait for a real press first.
        if (_openTime < 0.15f)
            return;

        // Recovery-code confirmation page: any confirm/back dismisses it.
        if (RecoveryCode != null)
        {
            // Uses Dismiss, so OnClosed is not raised when the recovery page closes.
            if (input.WasKeyPressed(Keys.Enter) || input.WasPressed(InputAction.Confirm) || input.WasPressed(InputAction.Back))
                Dismiss();
            return;
        }

        if (Working)
            return;

        // Up/down switch fields.
        if (input.WasKeyPressed(Keys.Up) || input.WasKeyPressed(Keys.Down))
            FocusedField = 1 - FocusedField;

        // Text goes only to the focused field: in Recover mode, A-Z, digits and '-' up to 23;
        // otherwise printable ASCII up to 32; the PIN takes digits up to 6.
        string typed = input.ConsumeText();
        if (typed.Length > 0)
        {
            if (FocusedField == 0)
                FieldA = AppendFiltered(FieldA, typed, CurrentMode == Mode.Recover ? FilterRecoveryCode : FilterUsername,
                    CurrentMode == Mode.Recover ? MaxRecoveryCodeLength : MaxUsernameLength);
            else
                Pin = AppendFiltered(Pin, typed, FilterDigit, PinLength);
        }

        // Runs after typed text is appended, so within one frame new characters land first and
        // Backspace then removes the last one.
        if (input.WasKeyPressed(Keys.Back))
        {
            if (FocusedField == 0 && FieldA.Length > 0)
                FieldA = FieldA[..^1];
            else if (FocusedField == 1 && Pin.Length > 0)
                Pin = Pin[..^1];
        }

        // The return skips the Back check below, so one frame never both submits and closes.
        if (input.WasKeyPressed(Keys.Enter) || input.WasPressed(InputAction.Confirm))
        {
            if (Valid())
                OnSubmit?.Invoke(CurrentMode, FieldA.Trim(), Pin);
            else
                StatusMessage = CurrentMode == Mode.Recover ? "Enter the recovery code and a new 6-digit PIN." : "Enter a username and a 6-digit PIN.";
            return;
        }

        // Backspace is bound to Back too, but in this form it only deletes.
        if (input.WasPressed(InputAction.Back) && !input.WasKeyPressed(Keys.Back))
            Close();
    }

    /// <summary>
    /// The PIN must be exactly six ASCII digits, and the first field is judged after trimming. For
    /// example, "  bob " becomes "bob" (length 3) and passes for a username, while a field of only
    /// spaces trims to "" and fails.
    /// </summary>
    private static bool ValidFor(Mode mode, string fieldA, string pin)
    {
        string a = fieldA.Trim();
        if (pin.Length != PinLength)
            return false;
        foreach (char c in pin)
            if (c < '0' || c > '9')
                return false;

        if (mode == Mode.Recover)
            return a.Length == MaxRecoveryCodeLength;
        return a.Length >= 1 && a.Length <= MaxUsernameLength;
    }

    private bool Valid() => ValidFor(CurrentMode, FieldA, Pin);

    /// <summary>
    /// Rejected characters do not use up room. For example, Pin "1234" with typed "5a67" and max 6
    /// appends 5, skips a, appends 6, then stops before 7, giving "123456". An already full field
    /// returns unchanged.
    /// </summary>
    private static string AppendFiltered(string current, string typed, System.Func<char, bool> filter, int maxLength)
    {
        if (current.Length >= maxLength)
            return current;
        var sb = new StringBuilder(current);
        foreach (char c in typed)
        {
            if (sb.Length >= maxLength)
                break;
            if (filter(c))
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Covers space through '~', so inner spaces are allowed; only the edges are trimmed at
    /// validation and submit.
    /// </summary>
    private static bool FilterUsername(char c) => c >= 32 && c <= 126;
    private static bool FilterDigit(char c) => c >= '0' && c <= '9';
    private static bool FilterRecoveryCode(char c)
    {
        return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-';
    }

    public override void Draw(SpriteBatch sb, UiTheme theme)
    {
        if (!Open)
            return;

        // Dim backdrop.
        UiTextures.FillRect(sb, UiLayout.FullScreen(), new Color(0, 0, 0, 160));
        UiTextures.Panel(sb, Bounds, UiTheme.Panel, UiTheme.PanelBorder);

        string title = CurrentMode == Mode.Register ? "CREATE ACCOUNT"
                     : CurrentMode == Mode.Recover ? "RECOVER PIN"
                     : "SIGN IN TO CREATOR";
        Vector2 titleSize = theme.Heading.MeasureString(title);
        sb.DrawString(theme.Heading, title, new Vector2(Bounds.X + (Bounds.Width - titleSize.X) / 2f, Bounds.Y + 40), UiTheme.Text);

        // The recovery page replaces the form entirely; title, note, code and hint are each
        // centred horizontally in Bounds.
        if (RecoveryCode != null)
        {
            const string note = "Save this recovery code now - it will not be shown again.";
            Vector2 noteSize = theme.Body.MeasureString(note);
            sb.DrawString(theme.Body, note, new Vector2(Bounds.X + (Bounds.Width - noteSize.X) / 2f, Bounds.Y + 140), UiTheme.TextDim);

            Vector2 codeSize = theme.Heading.MeasureString(RecoveryCode);
            sb.DrawString(theme.Heading, RecoveryCode, new Vector2(Bounds.X + (Bounds.Width - codeSize.X) / 2f, Bounds.Y + 210), UiTheme.Accent);

            const string hint = "Press Enter to continue";
            Vector2 hintSize = theme.Small.MeasureString(hint);
            sb.DrawString(theme.Small, hint, new Vector2(Bounds.X + (Bounds.Width - hintSize.X) / 2f, Bounds.Bottom - 80), UiTheme.TextDim);
            return;
        }

        string labelA = CurrentMode == Mode.Recover ? "RECOVERY CODE" : "USERNAME";
        DrawField(sb, theme, labelA, FieldA, FocusedField == 0, Bounds.Y + 150);
        DrawPin(sb, theme, FocusedField == 1, Bounds.Y + 230);

        // Drawn in the danger colour whether the message came from a failed validation here or
        // from the caller.
        if (StatusMessage.Length > 0)
        {
            Vector2 msgSize = theme.Body.MeasureString(StatusMessage);
            sb.DrawString(theme.Body, StatusMessage, new Vector2(Bounds.X + (Bounds.Width - msgSize.X) / 2f, Bounds.Bottom - 120), UiTheme.Danger);
        }

        string hint2 = Working ? "working..." : "UP/DOWN switch field   ENTER submit   BACK cancel";
        Vector2 hint2Size = theme.Small.MeasureString(hint2);
        sb.DrawString(theme.Small, hint2, new Vector2(Bounds.X + (Bounds.Width - hint2Size.X) / 2f, Bounds.Bottom - 60), UiTheme.TextDim);
    }

    private void DrawField(SpriteBatch sb, UiTheme theme, string label, string value, bool focused, float y)
    {
        sb.DrawString(theme.Small, label, new Vector2(Bounds.X + 90, y), UiTheme.TextDim);
        DrawBox(sb, theme, value, focused, y + 26);
    }

    private void DrawPin(SpriteBatch sb, UiTheme theme, bool focused, float y)
    {
        sb.DrawString(theme.Small, "PIN", new Vector2(Bounds.X + 90, y), UiTheme.TextDim);
        // Only the PIN's length is drawn, as asterisks; the digits themselves never reach the
        // screen.
        string masked = new string('*', Pin.Length);
        DrawBox(sb, theme, masked, focused, y + 26);
    }

    private void DrawBox(SpriteBatch sb, UiTheme theme, string value, bool focused, float y)
    {
        // Inset 90 pixels on each side of the panel and 44 pixels tall; the caret offsets below
        // assume that height.
        var box = new Rectangle(Bounds.X + 90, (int)y, Bounds.Width - 180, 44);
        UiTextures.FillRect(sb, box, new Color(24, 26, 36));
        UiTextures.OutlineRect(sb, box, 2, focused ? UiTheme.Accent : UiTheme.PanelBorder);

        Vector2 textSize = theme.Body.MeasureString(value);
        float textX = box.X + 16;
        sb.DrawString(theme.Body, value, new Vector2(textX, y + (44 - textSize.Y) / 2f), UiTheme.Text);
        // The caret shows while the fractional part of _openTime is below 0.6, giving 0.6 seconds
        // on and 0.4 off, and sits 4 pixels after the measured text.
        if (focused && (_openTime % 1f) < 0.6f)
            UiTextures.FillRect(sb, new Rectangle((int)(textX + textSize.X + 4), (int)y + 10, 2, 24), UiTheme.Accent);
    }
}
