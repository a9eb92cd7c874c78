/*
 * Builds a grouped options menu whose rows are bound to the current settings. Toggles, sliders and
 * selectors write each change through Ctx.Settings.Update as soon as it happens, with a click
 * sound, and the display mode, resolution and VSync rows also raise OnVideoChange. Rows under
 * CONTROLS only show the bound inputs. The Back row and cancel both pass ReturnTo, or this screen
 * when it is unset, to OnBackNavigate, while Update and Draw move the backdrop particles toward
 * the selected row and draw the title and menu into the scaled canvas.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Input;
using Melreren.Settings;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Options screen. Every row has a live control that applies immediately;
/// video changes are signalled through OnVideoChange.
/// </summary>
public class SettingsScreen : Screen
{
    readonly MenuList _menu = new();
    readonly MenuBackdrop _backdrop = new();
    readonly (int W, int H)[] _resolutions;

    public Screen? ReturnTo { get; set; }
    public Action<Screen>? OnBackNavigate { get; set; }
    /// <summary>Raised after a video setting changes so the window/graphics can be re-applied.</summary>
    public Action? OnVideoChange { get; set; }

    public SettingsScreen(GameContext ctx) : base(ctx)
    {
        // Every control's starting value comes from this snapshot, taken once when the screen is
        // built.
        var s = Ctx.Settings.Current;
        _backdrop.Init();
        _resolutions = VideoSettings.SupportedResolutions().ToArray();

        _menu.RowHeight = 44;
        // 960-wide panel centred.
        _menu.Bounds = new Rectangle(480, 150, 960, 730);

        // ---- Gameplay ----
        _menu.AddHeader("GAMEPLAY");
        // Each live callback follows the same pattern: play the toggle sound, then pass a setter
        // and the new value to Ctx.Settings.Update.
        _menu.Add("Damage Numbers", null,
            Toggle.For(s.DamageNumbers, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.DamageNumbers = vv, v); }));
        _menu.Add("Hit Pause", null,
            Toggle.For(s.HitPauseEnabled, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.HitPauseEnabled = vv, v); }));

        // ---- Audio ----
        _menu.AddHeader("AUDIO");
        // The volume sliders run from 0 to 1 in steps of 0.05, which gives 21 positions.
        _menu.Add("Master Volume", null,
            Slider.For(s.MasterVolume, 0f, 1f, 0.05f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.MasterVolume = vv, v); }));
        _menu.Add("Music Volume", null,
            Slider.For(s.MusicVolume, 0f, 1f, 0.05f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.MusicVolume = vv, v); }));
        _menu.Add("SFX Volume", null,
            Slider.For(s.SfxVolume, 0f, 1f, 0.05f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.SfxVolume = vv, v); }));

        // ---- Video ----
        _menu.AddHeader("VIDEO");
        // The selected index is cast to and from DisplayMode, so these names must follow the
        // enum's numeric order.
        string[] modeNames = { "Windowed", "Borderless", "Fullscreen" };
        _menu.Add("Display Mode", null,
            Selector.For(modeNames, (int)s.WindowMode,
                i => { Sfx(); Ctx.Settings.Update((x, vv) => x.WindowMode = (Melreren.Settings.DisplayMode)vv, i); OnVideoChange?.Invoke(); }));

        var resNames = new string[_resolutions.Length];
        // If the saved size is not in the supported list, the selector starts on the first entry;
        // if the saved size appears more than once, the later index wins.
        int resIdx = 0;
        for (int i = 0; i < _resolutions.Length; i++)
        {
            resNames[i] = $"{_resolutions[i].W} x {_resolutions[i].H}";
            if (_resolutions[i].W == s.ResolutionWidth && _resolutions[i].H == s.ResolutionHeight) resIdx = i;
        }
        _menu.Add("Resolution", null,
            Selector.For(resNames, resIdx,
                i =>
                {
                    Sfx();
                    var r = _resolutions[i];
                    // Width and height are stored by two separate updates that ignore vv and use
                    // the captured pair. OnVideoChange is raised only after both are set.
                    Ctx.Settings.Update((x, vv) => x.ResolutionWidth = r.W, r.W);
                    Ctx.Settings.Update((x, vv) => x.ResolutionHeight = r.H, r.H);
                    OnVideoChange?.Invoke();
                }));
        _menu.Add("VSync", null,
            Toggle.For(s.VSync, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.VSync = vv, v); OnVideoChange?.Invoke(); }));

        // ---- Controls (display only) ----
        _menu.AddHeader("CONTROLS");
        // These rows show binding text built once, here. The rows in the loop are labelled with
        // the enum names exactly as written.
        _menu.Add("Move", null, new TextControl(InputBindings.DescribePair(InputAction.MoveLeft, InputAction.MoveRight)));
        foreach (var a in new[] { InputAction.Jump, InputAction.Dash, InputAction.Attack, InputAction.Special,
                                  InputAction.Interact, InputAction.Protect, InputAction.SoulPull, InputAction.SoulShot,
                                  InputAction.MatterReforge, InputAction.Pause })
            _menu.Add(a.ToString(), null, new TextControl(InputBindings.Describe(a)));

        // ---- Accessibility ----
        _menu.AddHeader("ACCESSIBILITY");
        _menu.Add("Screen Shake", null,
            Slider.For(s.ScreenShakeIntensity, 0f, 1f, 0.05f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.ScreenShakeIntensity = vv, v); }));
        _menu.Add("Flash Intensity", null,
            Slider.For(s.FlashIntensity, 0f, 1f, 0.05f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.FlashIntensity = vv, v); }));
        // Particle effects can go above 1, up to 1.5, and UI scale runs from 0.5 to 2 in steps of
        // 0.1.
        _menu.Add("Particle Effects", null,
            Slider.For(s.ParticleEffectsIntensity, 0f, 1.5f, 0.05f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.ParticleEffectsIntensity = vv, v); }));
        _menu.Add("UI Scale", null,
            Slider.For(s.UiScale, 0.5f, 2f, 0.1f, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.UiScale = vv, v); }));
        _menu.Add("Controller Vibration", null,
            Toggle.For(s.ControllerVibration, v => { Sfx(); Ctx.Settings.Update((x, vv) => x.ControllerVibration = vv, v); }));

        // When ReturnTo is unset, the handler receives this screen itself.
        _menu.Add("Back", () => { OnBackNavigate?.Invoke(ReturnTo ?? this); });

        _menu.OnSelectionChanged = _ => Ctx.Audio.PlaySfx("ui_navigate");
        // Cancel does the same as the Back row, but also plays the back sound.
        _menu.OnBack = () => { Ctx.Audio.PlaySfx("ui_back"); OnBackNavigate?.Invoke(ReturnTo ?? this); };
    }

    public override void Update(float dt)
    {
        var vp = Ctx.Graphics.Viewport;
        var t = UiLayout.Build(vp.Width, vp.Height, Ctx.Settings.Current.UiScale);
        float fx = Ctx.Settings.Current.ParticleEffectsIntensity;
        _backdrop.Update(dt, fx);
        _backdrop.AttractTo(_menu.ActiveRowRect());
        _menu.Update(dt, Ctx.Input, t);
    }

    public override void Draw(SpriteBatch sb)
    {
        var vp = Ctx.Graphics.Viewport;
        float scale = Ctx.Settings.Current.UiScale;
        float fx = Ctx.Settings.Current.ParticleEffectsIntensity;

        Ctx.Canvas.Begin();
        _backdrop.Draw(Ctx.Canvas.Sb, fx);

        Ctx.Canvas.Sb.Begin(transformMatrix: Matrix.Identity);
        string title = "SETTINGS";
        var ts = Ctx.Theme.Heading.MeasureString(title);
        // The title is centred on x 960 at y 110, just above the menu panel that starts at y 150.
        Ctx.Canvas.Sb.DrawString(Ctx.Theme.Heading, title, new Vector2(960f - ts.X / 2f, 110f), UiTheme.Text);
        _menu.Draw(Ctx.Canvas.Sb, Ctx.Theme);
        Ctx.Canvas.Sb.End();

        Ctx.Canvas.End(vp.Width, vp.Height, scale);
    }

    /// <summary>
    /// This is the click played for every live control change.
    /// </summary>
    void Sfx() => Ctx.Audio.PlaySfx("ui_toggle");
}
