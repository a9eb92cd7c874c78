/*
 * Keeps one active screen and swaps it under a two-phase dissolve. ChangeTo records the target and
 * starts a FadeTransition; Update advances it and, at the transition's swap point, exits the old
 * screen, then wires and enters the new one. While a screen is marked as transitioning out it is
 * still drawn but no longer updated. Draw lays a grid of dark blocks over the screen, with their
 * coverage following the transition's phase progress.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Transitions;
using Melreren.UI;

namespace Melreren.Screens;

/// <summary>
/// Owns the active screen and a dissolve transition between screens.
/// </summary>
public class ScreenManager
{
    readonly GameContext _ctx;
    Screen? _pending;
    FadeTransition? _t;
    /// <summary>
    /// Null until SetInitial runs, so that call must come before Update or Draw.
    /// </summary>
    public Screen Current { get; private set; } = null!;

    public ScreenManager(GameContext ctx) { _ctx = ctx; }

    public void SetInitial(Screen screen)
    {
        Current = screen;
        Wire(screen);
        screen.OnEnter();
    }

    public void ChangeTo(Screen screen, float fadeOut = 0.35f, float fadeIn = 0.35f)
    {
        // A request made while a transition is running, or for the screen already shown, is
        // dropped.
        if (_t is not null || screen == Current) return;
        _pending = screen;
        _t = new FadeTransition(fadeOut, fadeIn);
        Current.IsTransitioningOut = true;
    }

    /// <summary>
    /// Screens that navigate through this get the default 0.35 s fades.
    /// </summary>
    void Wire(Screen s) { s.Navigate = target => ChangeTo(target); }

    public void Update(GameTime time)
    {
        float dt = (float)time.ElapsedGameTime.TotalSeconds;
        // Capping the step keeps a long stall, such as 0.5 s, from moving the transition or the
        // screen forward by more than 0.1 s.
        if (dt > 0.1f) dt = 0.1f;

        if (_t is not null)
        {
            _t.Update(dt);

            if (_t.ShouldSwap)
            {
                Current.OnExit();
                Current.IsTransitioningOut = false;
                Current = _pending!;
                _pending = null;
                Wire(Current);
                Current.OnEnter();
                _t.Swapped = true;
            }

            if (_t.Done) _t = null;
        }

        if (!Current.IsTransitioningOut)
            Current.Update(dt);
    }

    public void Draw(SpriteBatch sb)
    {
        Current.Draw(sb);

        if (_t is not null)
        {
            var vp = _ctx.Graphics.Viewport;
            // Before the swap, the blocks cover the old screen. After it, incoming is true and
            // they clear away from the new one.
            DrawDissolve(sb, vp.Width, vp.Height, _t.Swapped, _t.PhaseProgress);
        }
    }

    static void DrawDissolve(SpriteBatch sb, int w, int h, bool incoming, float p)
    {
        if (p <= 0f) return;
        sb.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend);
        const int cell = 96;
        for (int gy = 0; gy < h; gy += cell)
        {
            for (int gx = 0; gx < w; gx += cell)
            {
                float n = BlockNoise(gx / cell, gy / cell);
                // Each cell's start is delayed by its noise value. A cell with n = 0 fades over p
                // 0 to 0.45 and one with n = 1 over p 0.55 to 1, so every cell is complete at p =
                // 1.
                float reveal = Math.Clamp((p - n * 0.55f) / 0.45f, 0f, 1f);
                float cover = incoming ? 1f - reveal : reveal;
                if (cover <= 0.003f) continue;
                int bw = Math.Min(cell, w - gx), bh = Math.Min(cell, h - gy);
                UiTextures.FillRect(sb, new Rectangle(gx, gy, bw, bh), new Color(5, 6, 10, (int)(255f * cover)));
            }
        }
        sb.End();
    }

    static float BlockNoise(int gx, int gy)
    {
        // The integer products wrap around. Masking drops the sign, so dividing by int.MaxValue
        // gives a value from 0 to 1 that is fixed per cell, and the pattern repeats on every
        // transition.
        int seed = gx * 374761393 + gy * 668265263;
        int v = (seed ^ (seed >> 13)) * 1274126177;
        v = (v ^ (v >> 16)) & 0x7FFFFFFF;
        return v / 2147483647f;
    }
}
