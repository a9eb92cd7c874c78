using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.UI;

/// <summary>
/// The menus' shared backdrop: dark platform silhouettes along the bottom of the 1920x1080
/// reference space with the ember motes of <see cref="UiParticles"/> drifting over them.
/// Drawn with its own Begin/End, before the screen's batch begins.
/// </summary>
public class MenuBackdrop
{
    private static readonly Color SilhouetteColor = new(16, 14, 26);

    private readonly UiParticles _particles = new();
    private readonly List<Rectangle> _silhouettes = new();

    /// <summary>The platforms, in reference space; the main menu perches the Reaper on one.</summary>
    public IReadOnlyList<Rectangle> Silhouettes => _silhouettes;

    public void Init()
    {
        _particles.Init();
        _silhouettes.Clear();
        _silhouettes.Add(new Rectangle(0, 1000, 1920, 80));
        _silhouettes.Add(new Rectangle(90, 900, 300, 180));
        _silhouettes.Add(new Rectangle(430, 950, 220, 130));
        _silhouettes.Add(new Rectangle(1260, 960, 140, 120));
        _silhouettes.Add(new Rectangle(1420, 880, 200, 200));
        _silhouettes.Add(new Rectangle(1680, 930, 240, 150));
    }

    public void Update(float dt, float intensity) => _particles.Update(dt, intensity);

    public void AttractTo(Rectangle? target) => _particles.AttractTo(target);

    public void Burst(Vector2 pos, int count, Color color) => _particles.Burst(pos, count, color);

    public void Draw(SpriteBatch sb, float intensity)
    {
        sb.Begin();
        foreach (var r in _silhouettes)
            UiTextures.FillRect(sb, r, SilhouetteColor);
        sb.End();
        _particles.Draw(sb, intensity);
    }
}
