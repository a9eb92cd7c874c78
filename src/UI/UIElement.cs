using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Melreren.Input;

namespace Melreren.UI;

/// <summary>
/// Base of every widget: bounds in 1920x1080 reference space, and a hover state read from the
/// mouse mapped back through the canvas transform.
/// </summary>
public abstract class UIElement
{
    public Rectangle Bounds { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public bool Hovered { get; protected set; }
    /// <summary>Eases 0..1 toward the hover state over <see cref="UiTheme.FormTime"/>.</summary>
    public float HoverAmount { get; protected set; }

    public virtual void Update(float dt, InputManager input, UiTransform tf)
    {
        var mouse = tf.WindowToRef(input.MousePosition);
        Hovered = Visible && input.MouseEnabled && Bounds.Contains((int)mouse.X, (int)mouse.Y);
        float step = dt / UiTheme.FormTime;
        HoverAmount = MathHelper.Clamp(HoverAmount + (Hovered ? step : -step), 0f, 1f);
    }

    public virtual void Draw(SpriteBatch sb, UiTheme theme) { }

    protected static Color Lerp(Color a, Color b, float t) => Color.Lerp(a, b, MathHelper.Clamp(t, 0f, 1f));
}
