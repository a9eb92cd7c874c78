/*
 * Counts how many times each upgrade id was taken; unknown ids read as zero and Add raises the
 * count by one.
 */
namespace Melreren.Roguelike;

public sealed class RunUpgrades
{
    public void Reset() => _stacks.Clear();
    public int StackCount(string id) => _stacks.TryGetValue(id, out int stacks) ? stacks : 0;
    public int TotalStacks { get { int n = 0; foreach (int s in _stacks.Values) n += s; return n; } }
    public void Add(string id) => _stacks[id] = StackCount(id) + 1;
    /// <summary>
    /// Returns a new list, so later Adds don't change it.
    /// </summary>
    public List<KeyValuePair<string, int>> Capture() => _stacks.ToList();
    readonly Dictionary<string, int> _stacks = new();
}
