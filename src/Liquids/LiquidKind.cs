using System;
using Microsoft.Xna.Framework;
using Melreren.Core;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Xna.Framework.Graphics;

namespace Melreren.Liquids;

/// <summary>Stable authoring-data identity for a liquid. Runtime behavior lives in <see cref="LiquidCell"/>.</summary>
public enum LiquidKind : byte
{
    /// <summary>
    /// None is 0, so a zeroed cell or an unset field holds no liquid.
    /// </summary>
    None = 0,
    Water,
    Acid,
    Sludge,
    Lava,
    Essence,
    Void
}
