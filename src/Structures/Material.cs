using System;
using Microsoft.Xna.Framework;

namespace Melreren.Structures;

/// <summary>What a cell is made of. The properties are definitions, not behaviour —
/// callers decide what a material *does* by what it asks of them.</summary>
public enum Material : byte
{
    /// <summary>
    /// Stone is 0, so a zeroed material byte means Stone.
    /// </summary>
    Stone,
    Ember,
    Frost,
    Toxic,
    Voltaic,
    Void,
    Spirit,
    Death,
    Celestial,
}
