using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

/// <summary>
/// A 1920x1080 render target that screens draw into in reference space; End scales it onto the
/// back buffer with <see cref="UiLayout.Build"/>'s transform, the same one input maps back
/// through.
/// </summary>
public sealed class UiCanvas : IDisposable
{
    private readonly GraphicsDevice _gd;
    private readonly RenderTarget2D _target;

    public SpriteBatch Sb { get; }

    public UiCanvas(GraphicsDevice gd, SpriteBatch sb)
    {
        _gd = gd;
        Sb = sb;
        _target = new RenderTarget2D(gd, (int)UiLayout.RefWidth, (int)UiLayout.RefHeight, false,
            SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
    }

    /// <summary>Binds the canvas; clear fills it with the background, else it starts transparent
    /// so it can be laid over the world.</summary>
    public void Begin(bool clear = true)
    {
        _gd.SetRenderTarget(_target);
        _gd.Clear(clear ? UiTheme.Bg : Color.Transparent);
    }

    /// <summary>Binds the back buffer again, leaving the canvas as drawn.</summary>
    public void Unbind() => _gd.SetRenderTarget(null);

    public void End(int windowW, int windowH, float uiScale)
    {
        _gd.SetRenderTarget(null);
        var tf = UiLayout.Build(windowW, windowH, uiScale);
        Sb.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp);
        Sb.Draw(_target, tf.Offset, null, Color.White, 0f, Vector2.Zero, tf.Scale, SpriteEffects.None, 0f);
        Sb.End();
    }

    public void Dispose() => _target.Dispose();
}
