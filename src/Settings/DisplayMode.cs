/*
 * The window modes the display settings choose from: windowed, borderless or fullscreen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Melreren.Input;
using System.Security.Cryptography;
using System.Text.Json;

namespace Melreren.Settings;

public enum DisplayMode { Windowed, Borderless, Fullscreen }
