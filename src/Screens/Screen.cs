/*
 * Base for every screen: it holds the shared GameContext, lets ScreenManager set Navigate and
 * IsTransitioningOut, and offers enter, exit and per-frame update hooks, with Draw the only
 * required override.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Core;
using Melreren.Transitions;

namespace Melreren.Screens;

public abstract class Screen
{
    protected GameContext Ctx { get; }
    /// <summary>Set by ScreenManager; screens navigate via this.</summary>
    public Action<Screen>? Navigate { get; set; }
    public bool IsTransitioningOut { get; internal set; }

    protected Screen(GameContext ctx) { Ctx = ctx; }
    public virtual void OnEnter() { }
    public virtual void OnExit() { }
    public virtual void Update(float dt) { }
    public abstract void Draw(SpriteBatch sb);
}
