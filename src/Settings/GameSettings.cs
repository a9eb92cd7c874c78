using System.Text.Json;
using System.Text.Json.Serialization;

namespace Melreren.Settings
{
    /// <summary>
    /// Persisted user settings. Every field has a sane default so a fresh install or a missing/corrupt
    /// settings.json still yields the game's out-of-the-box experience.
    /// </summary>
    public class GameSettings
    {
        // ========== AUDIO ==========
        /// <summary>Master volume multiplier (0-1).</summary>
        public float MasterVolume { get; set; } = 0.8f;
        /// <summary>SFX volume multiplier (0-1).</summary>
        public float SfxVolume { get; set; } = 0.9f;
        /// <summary>Music volume multiplier (0-1).</summary>
        public float MusicVolume { get; set; } = 0.7f;

        // ========== GRAPHICS ==========
        /// <summary>Screen shake intensity (0-1).</summary>
        public float ScreenShakeIntensity { get; set; } = 1.0f;
        /// <summary>Enables hit pause.</summary>
        public bool HitPauseEnabled { get; set; } = true;
        /// <summary>Camera zoom level.</summary>
        public float CameraZoom { get; set; } = 2.0f;
        /// <summary>Particle effect intensity (0-1.5, can overdrive).</summary>
        public float ParticleEffectsIntensity { get; set; } = 1.0f;
        /// <summary>Screen flash intensity on hits (0-1).</summary>
        public float FlashIntensity { get; set; } = 1.0f;

        // ========== GAMEPLAY ==========
        /// <summary>Enables floating damage numbers.</summary>
        public bool DamageNumbers { get; set; } = true;
        /// <summary>Controller vibration on hits.</summary>
        public bool ControllerVibration { get; set; } = true;
        /// <summary>Global gameplay UI scale multiplier.</summary>
        public float UiScale { get; set; } = 1.0f;

        // ========== CREATOR IMPORT ==========
        /// <summary>
        /// Base URL for the central creator backend. Must be an absolute HTTP(S) URL or empty.
        /// </summary>
        public string CreatorApiBaseUrl { get; set; } = "https://api.creators.example ";
        /// <summary>HTTP timeout (seconds) for downloading central creator content.</summary>
        public int CreatorApiTimeoutSeconds { get; set; } = 15;
        /// <summary>Master gate for the community tab.</summary>
        public bool CreatorCommunityEnabled { get; set; } = true;

        // ========== DISPLAY ==========
        /// <summary>Window/fullscreen mode.</summary>
        public DisplayMode WindowMode { get; set; } = DisplayMode.Fullscreen;
        /// <summary>Back-buffer width. Ignored in Borderless/Fullscreen (uses desktop resolution).</summary>
        public int ResolutionWidth { get; set; } = 1920;
        /// <summary>Back-buffer height. Ignored in Borderless/Fullscreen (uses desktop resolution).</summary>
        public int ResolutionHeight { get; set; } = 1080;
        /// <summary>Synchronize with the vertical retrace.</summary>
        public bool VSync { get; set; } = true;

        /// <summary>
        /// MemberwiseClone makes a shallow copy. Every member here is a value type, an enum or an
        /// immutable string, so the copy can be edited without touching the original. Any
        /// reference-type member added later would be shared between both copies.
        /// </summary>
        public GameSettings Clone() => (GameSettings)MemberwiseClone();
    }
}
