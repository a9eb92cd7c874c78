/*
 * One backdrop layer's authored settings as plain public fields with no validation; each Min/Max
 * pair bounds a value's range.
 */
namespace Melreren.Background
{
    // Authored tuning for one backdrop layer.
    public sealed class BackgroundLayerConfig
    {
        public string Name;
        public float Parallax;
        /// <summary>
        /// Candidate asset paths; AshFields gives one to five per layer.
        /// </summary>
        public string[] Assets;
        public float OpacityMin;
        public float OpacityMax;
        public float BrightnessMin;
        public float BrightnessMax;
        public float OffsetXMax;
        public float OffsetYMax;
        public bool RepeatX;
        public bool RepeatY;
        public bool Frame;
        public bool MirrorAlternate;
        public bool RandomMirrorBase;
    }
}
