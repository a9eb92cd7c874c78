using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Background
{
    // The five-layer world backdrop: Far, Distant, Atmosphere, Midground, Foreground. Purely environmental -
    // it owns no collision, projectile, interactable, enemy, HUD or camera state.
    //
    // Layers sit one per depth, Far first. The named accessors exist for tooling and validation; the draw
    // order is the array order.
    public sealed class BackgroundComposition
    {
        // Named accessors, set at construction.
        public readonly BackgroundLayer Far;
        /// <summary>
        /// These fields alias the Layers entries, so changing one through either reference changes
        /// the same object.
        /// </summary>
        public readonly BackgroundLayer Distant;
        public readonly BackgroundLayer Atmosphere;
        public readonly BackgroundLayer Midground;
        public readonly BackgroundLayer Foreground;

        // Draw order, Far first. Built at construction; never reallocated per frame.
        public readonly BackgroundLayer[] Layers;

        internal BackgroundComposition(BackgroundLayer far, BackgroundLayer distant, BackgroundLayer atmosphere,
                                       BackgroundLayer midground, BackgroundLayer foreground)
        {
            Far = far; Distant = distant; Atmosphere = atmosphere; Midground = midground; Foreground = foreground;
            // The array order is the draw order; reordering these arguments reorders the backdrop.
            Layers = new[] { far, distant, atmosphere, midground, foreground };
        }

        /// <summary>
        /// Returns the first match by Name, or null when no layer has that name.
        /// </summary>
        public BackgroundLayer ByName(string name)
        {
            for (int i = 0; i < Layers.Length; i++)
                if (Layers[i].Name == name) return Layers[i];
            return null;
        }
    }

    public sealed class BackgroundLayer
    {
        public string Name;
        public string AssetName;
        public Texture2D Texture;
        public float ParallaxFactor;
        /// <summary>
        /// Defaults of 1 leave the texture unaltered until the loader applies the authored ranges.
        /// </summary>
        public float Opacity = 1f;
        public float Brightness = 1f;
        public float Scale = 1f;
        public Vector2 BaseOffset;
        public bool RepeatX;
        public bool RepeatY;
        public bool Frame;
        public bool MirrorAlternate;
        /// <summary>
        /// Mirror state for the first tile; with MirrorAlternate each following repeat flips
        /// relative to it.
        /// </summary>
        public bool BaseMirror;
        public bool Visible = true;
    }
}
