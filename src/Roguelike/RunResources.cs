/*
 * Counts the run's death marks, reaper sigils, memory fragments and six kinds of material
 * fragment, none of which can go below zero.
 */
namespace Melreren.Roguelike;

public sealed class RunResources
{
    public int DeathMarks { get; private set; }
    public int ReaperSigils { get; private set; }
    public int MemoryFragments { get; private set; }
    /// <summary>
    /// One counter for each of the six fragment kinds.
    /// </summary>
    public int MaterialCount(MaterialFragmentKind kind) => _materials[(int)kind];

    public void Add(PickupType type, int value, MaterialFragmentKind material = MaterialFragmentKind.Spirit)
    {
        // Negative values count as 0, and pickup types without a case here change nothing.
        value = Math.Max(0, value);
        switch (type)
        {
            case PickupType.DeathMark: DeathMarks += value; break;
            case PickupType.ReaperSigil: ReaperSigils += value; break;
            case PickupType.MemoryFragment: MemoryFragments += value; break;
            // A kind whose value is outside 0 to 5 throws IndexOutOfRangeException.
            case PickupType.MaterialFragment: _materials[(int)material] += value; break;
        }
    }

    public void Reset()
    {
        DeathMarks = ReaperSigils = MemoryFragments = 0;
        Array.Clear(_materials);
    }

    public void Restore(int deathMarks, int reaperSigils, int memoryFragments, int[] materials)
    {
        DeathMarks = Math.Max(0, deathMarks);
        ReaperSigils = Math.Max(0, reaperSigils);
        MemoryFragments = Math.Max(0, memoryFragments);
        Array.Clear(_materials);
        // A null array leaves all materials at zero; extra entries are ignored and missing ones
        // stay zero.
        if (materials != null)
            for (int i = 0; i < _materials.Length && i < materials.Length; i++)
                _materials[i] = Math.Max(0, materials[i]);
    }

    readonly int[] _materials = new int[6];
}
