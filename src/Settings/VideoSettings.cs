using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Settings
{
    /// <summary>
    /// Applies the video/display portion of <see cref="GameSettings"/> to the live GraphicsDeviceManager
    /// and GameWindow: resolution, Windowed/Borderless/Fullscreen, VSync.
    /// </summary>
    public static class VideoSettings
    {
        /// <summary>Supported windowed resolutions, smallest first.</summary>
        public static List<(int W, int H)> SupportedResolutions() => new(Resolutions);

        /// <summary>
        /// Apply the display settings to the graphics device and the window.
        /// </summary>
        public static void Apply(GraphicsDeviceManager gdm, GameWindow window, GameSettings s)
        {
            try
            {
                var desktop = Microsoft.Xna.Framework.Graphics.GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

                switch (s.WindowMode)
                {
                    // Borderless stays a window covering the desktop resolution, so
                    // ResolutionWidth and ResolutionHeight are ignored. If IsBorderless throws,
                    // the window keeps its border.
                    case DisplayMode.Borderless:
                        gdm.PreferredBackBufferWidth  = desktop.Width;
                        gdm.PreferredBackBufferHeight = desktop.Height;
                        gdm.IsFullScreen              = false;
                        try
                        {
                            window.IsBorderless = true;
                        }
                        catch
                        {
                            /* older MonoGame fallback */
                        }
                        break;

                    case DisplayMode.Fullscreen:
                        gdm.PreferredBackBufferWidth  = desktop.Width;
                        gdm.PreferredBackBufferHeight = desktop.Height;
                        gdm.IsFullScreen              = true;
                        break;

                    default: // Windowed
                        // This is a fresh copy of the table, so callers of SupportedResolutions
                        // cannot change the fallback search.
                        var res = SupportedResolutions();
                        bool known = false;
                        foreach (var r in res)
                            if (r.W == s.ResolutionWidth && r.H == s.ResolutionHeight)
                            {
                                known = true;
                                break;
                            }

                        // unknown resolution -> fall back to the supported entry with the closest pixel count
                        if (!known)
                        {
                            // These values are used only if the list is empty; otherwise the loop
                            // always replaces them.
                            int bestW = 1280, bestH = 720;
                            long bestDiff = long.MaxValue;
                            foreach (var r in res)
                            {
                                // The comparison is by total pixel count, not by aspect ratio.
                                // Example: 1366x768 is 1,049,088 px. 1280x720 (921,600) differs by
                                // 127,488 and 1600x900 (1,440,000) by 390,912, so 1280x720 wins.
                                // On a tie, the strict < keeps the earlier, smaller entry.
                                long d = Math.Abs((long)r.W * r.H - (long)s.ResolutionWidth * s.ResolutionHeight);
                                if (d < bestDiff)
                                {
                                    bestDiff = d;
                                    bestW    = r.W;
                                    bestH    = r.H;
                                }
                            }

                            // This writes the snapped size back into the caller's settings object
                            // but does not save it.
                            s.ResolutionWidth  = bestW;
                            s.ResolutionHeight = bestH;
                        }

                        gdm.PreferredBackBufferWidth  = s.ResolutionWidth;
                        gdm.PreferredBackBufferHeight = s.ResolutionHeight;
                        gdm.IsFullScreen              = false;
                        try
                        {
                            window.IsBorderless = false;
                        }
                        catch
                        {
                        }

                        break;
                }

                // VSync is set for every mode, and ApplyChanges runs once after all the preferred
                // values are set, so only one device reset happens.
                gdm.SynchronizeWithVerticalRetrace = s.VSync;
                gdm.ApplyChanges();
                // SDL ignores a border change on a fullscreen window, so Borderless drops the frame
                // again once ApplyChanges has left fullscreen.
                if (s.WindowMode == DisplayMode.Borderless)
                    window.IsBorderless = true;
            }
            catch
            {
                /* a bad display request must not crash the game */
            }
        }

        private static readonly (int W, int H)[] Resolutions =
        {
            (1280, 720), (1600, 900), (1920, 1080), (2560, 1440), (3840, 2160)
        };
    }
}
