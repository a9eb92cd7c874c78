/*
 * Holds the Ash Fields backdrop tuning as static data: a fixed array of five BackgroundLayerConfig
 * entries, ordered from Far to Foreground, plus the folder that their asset paths hang from. Each
 * entry gives a parallax factor, candidate assets, min/max ranges for opacity and brightness,
 * maximum offsets, and repeat and mirror flags. ByName looks up an entry by scanning the array.
 */
namespace Melreren.Background
{
    // Authored description of the Ash Fields five-layer stack - kept apart from BackgroundComposition so
    // another zone's tuning never has to touch the loader. Asset names are relative to ContentRoot;
    // every layer lists candidates.
    public static class AshFieldsBackgroundDefinition
    {
        /// <summary>
        /// Matches the number of entries in Layers by hand rather than being derived from the
        /// array, so both must change together.
        /// </summary>
        public const int LayerCount = 5;
        public const string ContentRoot = "Backgrounds/AshFields";
        public const float VerticalFactor = 0.5f;

        // Far -> Foreground.
        public static readonly BackgroundLayerConfig[] Layers =
        {
            new()
            {
                // Far has the lowest parallax here, zero offset maxima and no repeat on either
                // axis; Foreground is the only entry that sets Frame.
                Name = "Far", Parallax = 0.05f,
                Assets = new[] { "Far/void_eclipse_01", "Far/void_eclipse_02", "Far/void_stars_01" },
                OpacityMin = 0.80f, OpacityMax = 0.90f, BrightnessMin = 0.60f, BrightnessMax = 0.70f,
                OffsetXMax = 0f, OffsetYMax = 0f, RepeatX = false, RepeatY = false,
                MirrorAlternate = false, RandomMirrorBase = true
            },
            new()
            {
                Name = "Distant", Parallax = 0.15f,
                Assets = new[] { "Distant/floating_ruins_01", "Distant/floating_ruins_02", "Distant/floating_spires_01" },
                OpacityMin = 0.45f, OpacityMax = 0.60f, BrightnessMin = 0.55f, BrightnessMax = 0.65f,
                OffsetXMax = 96f, OffsetYMax = 36f, RepeatX = true, RepeatY = false,
                MirrorAlternate = true, RandomMirrorBase = true
            },
            new()
            {
                Name = "Atmosphere", Parallax = 0.08f,
                Assets = new[] { "Atmosphere/soul_mist_01", "Atmosphere/particle_haze_01", "Atmosphere/drifting_stars_01" },
                OpacityMin = 0.18f, OpacityMax = 0.32f, BrightnessMin = 0.55f, BrightnessMax = 0.65f,
                OffsetXMax = 192f, OffsetYMax = 36f, RepeatX = true, RepeatY = true,
                MirrorAlternate = true, RandomMirrorBase = false
            },
            new()
            {
                Name = "Midground", Parallax = 0.35f,
                Assets = new[] { "Midground/gothic_ruins_01", "Midground/gothic_ruins_02", "Midground/broken_bridges_01",
                                 "Foreground/pillars_01", "Foreground/ruined_frame_01" },
                OpacityMin = 0.48f, OpacityMax = 0.64f, BrightnessMin = 0.52f, BrightnessMax = 0.62f,
                OffsetXMax = 192f, OffsetYMax = 36f, RepeatX = true, RepeatY = false,
                MirrorAlternate = true, RandomMirrorBase = true
            },
            new()
            {
                Name = "Foreground", Parallax = 0.7f,
                Assets = new[] { "Foreground/hanging_ruins_01" },
                OpacityMin = 0.55f, OpacityMax = 0.72f, BrightnessMin = 0.48f, BrightnessMax = 0.58f,
                OffsetXMax = 0f, OffsetYMax = 0f, RepeatX = false, RepeatY = false, Frame = true,
                MirrorAlternate = false, RandomMirrorBase = true
            },
        };

        /// <summary>
        /// Linear scan in array order, so with duplicate names the first match wins; the comparison
        /// is the ordinal, case-sensitive string ==.
        /// </summary>
        public static BackgroundLayerConfig ByName(string name)
        {
            for (int i = 0; i < Layers.Length; i++)
                if (Layers[i].Name == name) return Layers[i];
            // An unknown or null name falls through to null, so callers must check the result.
            return null;
        }
    }
}
