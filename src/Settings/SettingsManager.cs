using System;
using System.IO;
using System.Text.Json;

namespace Melreren.Settings
{
    /// <summary>
    /// Loads/saves <see cref="GameSettings"/> as JSON under the user's Documents folder
    /// (Documents/Melreren/...). A corrupt file is treated the same as no file (defaults),
    /// and the file is overwritten with the current settings on the next save.
    /// </summary>
    public class SettingsManager
    {
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        /// <summary>The path the settings are persisted at.</summary>
        public string SettingsPath { get; }

        /// <summary>Fires whenever the current settings are edited so listeners can re-apply them.</summary>
        public event Action<GameSettings> Changed;

        // settings.json lives in the user's Documents folder.
        public SettingsManager() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Melreren", "settings.json"))
        {
        }

        public SettingsManager(string settingsPath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(settingsPath);
            SettingsPath = settingsPath;
        }
        public GameSettings Current { get; private set; } = new();

        /// <summary>Load from disk; any error leaves <see cref="Current"/> at defaults.</summary>
        public void Load()
        {
            try
            {
                // A missing file leaves Current unchanged rather than resetting it, so calling
                // Load twice keeps earlier in-memory values.
                if (File.Exists(SettingsPath))
                {
                    string json = File.ReadAllText(SettingsPath);
                    // This uses default options, so property names must match exactly as Save
                    // writes them. WindowMode is stored as its numeric value, which is why Clamp
                    // range-checks it.
                    var loaded = JsonSerializer.Deserialize<GameSettings>(json);
                    if (loaded != null)
                    {
                        // defensive clamp in case hand-edited files hold out-of-range numbers
                        Clamp(loaded);
                        Current = loaded;
                    }
                }
            }
            catch
            {
                // corrupt/unreadable -> keep defaults; a later Save() rewrites the file
                Current = new GameSettings();
            }
        }

        /// <summary>Persist <see cref="Current"/> to disk; errors are swallowed so a failure never breaks gameplay.</summary>
        public void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(SettingsPath);
                if (dir != null)
                    Directory.CreateDirectory(dir);

                // Indented output comes from JsonOpts. Load reads it back with default options,
                // and indentation has no effect on parsing.
                string json = JsonSerializer.Serialize(Current, JsonOpts);
                File.WriteAllText(SettingsPath, json);
            }
            catch
            {
            }
        }
        /// <summary>
        /// The order matters: the edit is clamped before it is saved, and it is saved before
        /// listeners run. That way Changed always sees the persisted, in-range values. Changed
        /// still fires when Save fails silently.
        /// </summary>
        public void Update<T>(Action<GameSettings, T> apply, T value)
        {
            apply(Current, value);
            Clamp(Current);
            Save();
            Changed?.Invoke(Current);
        }

        private static void Clamp(GameSettings s)
        {
            s.MasterVolume              = Math.Clamp(s.MasterVolume, 0f, 1f);
            s.SfxVolume                 = Math.Clamp(s.SfxVolume, 0f, 1f);
            s.MusicVolume               = Math.Clamp(s.MusicVolume, 0f, 1f);
            s.ScreenShakeIntensity      = Math.Clamp(s.ScreenShakeIntensity, 0f, 1f);
            s.CameraZoom                = Math.Clamp(s.CameraZoom, 0.7f, 2.0f);
            s.ParticleEffectsIntensity  = Math.Clamp(s.ParticleEffectsIntensity, 0f, 1.5f);
            s.FlashIntensity            = Math.Clamp(s.FlashIntensity, 0f, 1f);
            s.UiScale                   = Math.Clamp(s.UiScale, 0.5f, 2.0f);
            s.ResolutionWidth           = Math.Clamp(s.ResolutionWidth, 320, 7680);
            s.ResolutionHeight          = Math.Clamp(s.ResolutionHeight, 240, 4320);
            // Casting any integer to an enum is legal, so a file can hold a mode that has no name.
            // Anything outside Windowed..Fullscreen becomes Windowed.
            if (s.WindowMode < DisplayMode.Windowed || s.WindowMode > DisplayMode.Fullscreen)
                s.WindowMode = DisplayMode.Windowed;
            // Empty or whitespace URLs are kept as they are. A relative URL, a malformed one, or
            // one with a scheme other than http or https is replaced with an empty string.
            if (!string.IsNullOrWhiteSpace(s.CreatorApiBaseUrl) &&
                (!Uri.TryCreate(s.CreatorApiBaseUrl, UriKind.Absolute, out var cu) ||
                 (cu.Scheme != Uri.UriSchemeHttp && cu.Scheme != Uri.UriSchemeHttps)))
                s.CreatorApiBaseUrl = "";
            // Example: 0 becomes 1 and 300 becomes 120 seconds.
            s.CreatorApiTimeoutSeconds  = Math.Clamp(s.CreatorApiTimeoutSeconds, 1, 120);
        }
    }
}
