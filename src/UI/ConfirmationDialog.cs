/*
 * Shows a modal yes/no box over a dimmed screen. Show sets the texts, focuses the yes button and
 * restarts an input delay. Update then toggles focus and drives both child buttons, and their
 * clicks and Back all end in Close, which hides the dialog and runs OnYes or OnNo. Dismiss hides
 * it without running either.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;

namespace Melreren.UI;

/// <summary>
/// Modal confirmation dialog: Left/Right toggles focus between the two options and
/// Back/Esc always means "cancel".
/// </summary>
public class ConfirmationDialog : UIElement
{
    public bool Open { get; private set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public Action? OnYes { get; set; }
    public Action? OnNo { get; set; }

    private readonly Button _yes;
    private readonly Button _no;
    private bool _focusYes = true;
    private float _openTime;

    public ConfirmationDialog()
    {
        var b = new Rectangle(580, 360, 760, 340);
        // The panel spans x 580 to 1340, so the yes button starts 90 in at x 670 and the no button
        // at 970, ending 90 before the right edge.
        _yes = new Button("Confirm", new Rectangle(b.X + 90, b.Bottom - 100, 280, 64)) { Focused = true, OnClick = () => Close(true) };
        _no = new Button("Cancel", new Rectangle(b.Right - 370, b.Bottom - 100, 280, 64)) { OnClick = () => Close(false) };
        Bounds = b;
    }

    public void Show(string title, string message, string yesLabel = "Confirm", string noLabel = "Cancel")
    {
        Title = title; Message = message;
        _yes.Label = yesLabel; _no.Label = noLabel;
        _focusYes = true; Open = true; _openTime = 0f;
    }

    private void Close(bool accepted)
    {
        // Guards against a second result in one frame, such as a button click followed by Back.
        if (!Open) return;
        // Cleared before the callback, so a callback that calls Show leaves the dialog open.
        Open = false;
        if (accepted) OnYes?.Invoke(); else OnNo?.Invoke();
    }

    public void Dismiss() { if (Open) Open = false; }

    public override void Update(float dt, InputManager input, UiTransform tf)
    {
        base.Update(dt, input, tf);
        if (!Open) return;
        _openTime += dt;
        // ignore input for the first instant so the opening click can't auto-confirm
        if (_openTime < 0.15f) return;
        // With only two options, either direction flips focus.
        if (input.WasPressed(InputAction.MoveLeft) || input.WasPressed(InputAction.MoveRight)) _focusYes = !_focusYes;
        _yes.Focused = _focusYes; _no.Focused = !_focusYes;
        _yes.Enabled = _no.Enabled = true;
        _yes.Update(dt, input, tf);
        _no.Update(dt, input, tf);
        // Checked after the buttons, so if one of them already closed the dialog this call does
        // nothing.
        if (input.WasPressed(InputAction.Back)) Close(false);
    }

    public override void Draw(SpriteBatch sb, UiTheme theme)
    {
        if (!Open) return;
        UiTextures.FillRect(sb, UiLayout.FullScreen(), new Color(0, 0, 0, 160));
        UiTextures.Panel(sb, Bounds, UiTheme.Panel, UiTheme.PanelBorder);
        var ts = theme.Heading.MeasureString(Title);
        sb.DrawString(theme.Heading, Title, new Vector2(Bounds.X + (Bounds.Width - ts.X) / 2f, Bounds.Y + 48), UiTheme.Text);
        var ms = theme.Body.MeasureString(Message);
        sb.DrawString(theme.Body, Message, new Vector2(Bounds.X + (Bounds.Width - ms.X) / 2f, Bounds.Y + 130), UiTheme.TextDim);
        _yes.Draw(sb, theme);
        _no.Draw(sb, theme);
    }
}
