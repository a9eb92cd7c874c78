using Melreren.Structures;

namespace Melreren.Creator.Materials;

/// <summary>A material a room can be painted with: its wire and file id, its label, and the
/// runtime material it builds.</summary>
public sealed record CreatorMaterial(string Id, string Label, Material Runtime);

/// <summary>
/// The paintable materials, in swatch and hotkey order (1-7). Ids are what room files and the
/// server store per cell; "stone" is the default brush and what schema-1 rooms migrate to.
/// </summary>
public static class CreatorMaterials
{
    public static readonly IReadOnlyList<CreatorMaterial> All = new[]
    {
        new CreatorMaterial("stone", "Stone", Material.Stone),
        new CreatorMaterial("ember", "Ember", Material.Ember),
        new CreatorMaterial("frost", "Frost", Material.Frost),
        new CreatorMaterial("toxic", "Toxic", Material.Toxic),
        new CreatorMaterial("voltaic", "Voltaic", Material.Voltaic),
        new CreatorMaterial("void", "Void", Material.Void),
        new CreatorMaterial("spirit", "Spirit", Material.Spirit),
    };

    /// <summary>Null for an id this game doesn't know.</summary>
    public static CreatorMaterial? TryGet(string id)
    {
        foreach (var m in All)
            if (string.Equals(m.Id, id, StringComparison.Ordinal)) return m;
        return null;
    }

    /// <summary>The runtime material; an unknown id builds stone.</summary>
    public static Material ToRuntime(string id) => TryGet(id)?.Runtime ?? Material.Stone;
}
