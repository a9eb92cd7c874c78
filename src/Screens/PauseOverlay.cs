/*
 * Pauses play behind a dimmed full-screen backdrop and sends the player's choices either to host
 * callbacks or through a confirmation dialog. Each frame, input goes to one place: the dialog
 * while it is showing, otherwise Pause/Back handling, otherwise whichever of the two menus the
 * slot flag selects. Saving runs from the slot picker to an overwrite prompt (only for occupied
 * slots) and then to a result dialog. Update and Draw do nothing until OpenPause is called, and
 * Close fires OnResume.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Audio;
using Melreren.Input;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Pause overlay - a menu panel over a dim backdrop with UI particles. It can save
/// the current run to one of the save slots.
/// </summary>
public class PauseOverlay : UIElement
{
     private readonly MenuList _menu = new();
     private readonly MenuList _slotMenu = new();
     private readonly ConfirmationDialog _dialog = new();
     private readonly UiParticles _particles = new();
     /// <summary>
     /// Picks which menu ActiveMenu returns. OpenPause and Close both reset it, so the overlay
     /// always reopens on the main menu.
     /// </summary>
     private bool _slotMode;
     /// <summary>
     /// Seconds since OpenPause. Input is ignored until this reaches 0.15, though particles keep
     /// animating during that time.
     /// </summary>
     private float _openTime;

     public bool Open { get; private set; }
     public float EffectsIntensity { get; set; } = 1f;
     public Action? OnResume { get; set; }
     public Action? OnSettings { get; set; }
     public Action? OnRestartRun { get; set; }
     public Action? OnQuitToMenu { get; set; }
     public Action? OnQuitGame { get; set; }

     /// <summary>Save the current run to a slot. Returns success.</summary>
     public Func<int, bool>? OnSaveToSlot { get; set; }

     /// <summary>Label for a save slot, or null when empty.</summary>
     public Func<int, string?>? SlotLabel { get; set; }

     public AudioManager? Audio { get; set; }

     public PauseOverlay()
     {
          Bounds = new Rectangle(0, 0, 1920, 1080);
          _particles.Init();
          // Both menus share one rectangle, so switching modes swaps the list in place.
          var rect = new Rectangle(580, 400, 760, 424);
          _menu.Bounds = rect;
          _slotMenu.Bounds = rect;

          _menu.Add("Resume", () => Close());
          _menu.Add("Save Run", OpenSlotPicker);
          _menu.Add("Settings", () => OnSettings?.Invoke());
          _menu.Add("Restart Run", () => Confirm("RESTART RUN",
               "All progress from this run will be lost.", "Restart", () => { Close(); OnRestartRun?.Invoke(); }));
          _menu.Add("Main Menu", () => Confirm("RETURN TO MAIN MENU?",
               "Current run progress will be lost.", "Yes", () => { Close(); OnQuitToMenu?.Invoke(); }));
          _menu.Add("Quit Game", () => Confirm("QUIT LITTLE REAPER?",
               "Your current run will be lost.", "Quit", () => { Close(); OnQuitGame?.Invoke(); }));

          _menu.OnSelectionChanged = _ => Audio?.PlaySfx("ui_navigate");
          _menu.OnActivate = _ => Audio?.PlaySfx("ui_confirm");
          _slotMenu.OnSelectionChanged = _ => Audio?.PlaySfx("ui_navigate");
          _slotMenu.OnActivate = _ => Audio?.PlaySfx("ui_confirm");
          _dialog.OnNo = () => Audio?.PlaySfx("ui_back");
     }

     /// <summary>
     /// Each call replaces the dialog's OnYes, so only the most recent confirm action can run.
     /// </summary>
     private void Confirm(string title, string message, string yesLabel, Action onYes)
     {
          _dialog.OnYes = onYes;
          _dialog.Show(title, message, yesLabel, "Cancel");
     }

     private void OpenSlotPicker()
     {
          _slotMode = true;
          _slotMenu.Items.Clear();
          _slotMenu.AddHeader("SAVE RUN");
          for (int i = 1; i <= 3; i++)
          {
               // The loop variable is copied because a C# for-loop variable is shared by every
               // lambda. Without the copy, all three slots would call BeginSave(4).
               int slot = i;
               var label = SlotLabel?.Invoke(slot);
               _slotMenu.Add(label == null ? $"Slot {slot} - Empty" : $"Slot {slot} - {label}",
                    () => BeginSave(slot));
          }
          _slotMenu.Add("Back", ExitSlotMode);
          _slotMenu.SelectFirst();
     }

     private void ExitSlotMode()
     {
          _slotMode = false;
          _menu.SelectFirst();
     }

     private void BeginSave(int slot)
     {
          // The label is fetched again at activation rather than reusing the text built when the
          // picker opened.
          if (SlotLabel?.Invoke(slot) == null)
          {
               DoSave(slot);
               return;
          }
          Confirm("OVERWRITE SAVE?", $"Slot {slot} already has a saved run. It will be replaced.",
               "Overwrite", () => DoSave(slot));
     }

     private void DoSave(int slot)
     {
          // A missing OnSaveToSlot callback is treated as a failed save.
          if (OnSaveToSlot?.Invoke(slot) ?? false)
          {
               Audio?.PlaySfx("ui_confirm");
               // Only the confirm button returns to the main menu. Otherwise the slot picker stays
               // open.
               _dialog.OnYes = ExitSlotMode;
               _dialog.Show("RUN SAVED", $"The run was saved to slot {slot}.", "Confirm", "Cancel");
          }
          else
          {
               // Resets OnYes so a leftover overwrite action cannot run DoSave again from the
               // failure dialog.
               _dialog.OnYes = () => { };
               _dialog.Show("SAVE FAILED", "The save could not be written.", "OK", "Cancel");
          }
     }

     public void OpenPause()
     {
          // Repeated calls are ignored, so the timer and selection are not reset while the overlay
          // is already open.
          if (Open) return;
          Open = true;
          _openTime = 0f;
          _slotMode = false;
          _menu.SelectFirst();
     }

     public void Close()
     {
          if (!Open) return;
          Open = false;
          _slotMode = false;
          // Restart, Main Menu and Quit also pass through here, so OnResume fires before their own
          // callback.
          OnResume?.Invoke();
     }

     /// <summary>Dismiss any dialog, then close the overlay.</summary>
     public void CloseAll()
     {
          _dialog.Dismiss();
          Close();
     }

     private MenuList ActiveMenu => _slotMode ? _slotMenu : _menu;

     public override void Update(float dt, InputManager input, UiTransform tf)
     {
          base.Update(dt, input, tf);
          if (!Open) return;
          _openTime += dt;

          _particles.Update(dt, EffectsIntensity);
          // Particles drift toward the highlighted row. Passing null while a dialog is open stops
          // that pull.
          _particles.AttractTo(_dialog.Open ? null : ActiveMenu.ActiveRowRect());

          if (_openTime < 0.15f) return;
          if (_dialog.Open)
          {
               _dialog.Update(dt, input, tf);
               return;
          }
          // Pause and Back step back one level: from the slot picker to the main menu, or from the
          // main menu to closing the overlay.
          if (input.WasPressed(InputAction.Pause) || input.WasPressed(InputAction.Back))
          {
               if (_slotMode) ExitSlotMode();
               else Close();
               return;
          }
          ActiveMenu.Update(dt, input, tf);
     }

     public override void Draw(SpriteBatch sb, UiTheme theme)
     {
          if (!Open) return;
          sb.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
          // The backdrop batch ends before the particles draw, which layers them above the dim and
          // below the title and menus.
          UiTextures.FillRect(sb, UiLayout.FullScreen(), new Color(4, 5, 9, 190));
          sb.End();

          _particles.Draw(sb, EffectsIntensity);

          sb.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
          string title = "PAUSED";
          var ts = theme.Heading.MeasureString(title);
          // The title is centred on x = 960, half of the 1920-wide bounds.
          sb.DrawString(theme.Heading, title, new Vector2(960f - ts.X / 2f, 300f), UiTheme.Text);
          ActiveMenu.Draw(sb, theme);
          // The dialog is drawn last so it sits over the menu.
          _dialog.Draw(sb, theme);
          sb.End();
     }
}
