namespace Melreren.Core;

/// <summary>The running game's own version. There is no single-sourced build version to derive this from at
/// runtime, so it is maintained by hand here.</summary>
public static class GameVersion
{
    public const string Current = "0.0.14";

    /// <summary>Numeric component-wise comparison; missing or non-numeric components are treated as 0.</summary>
    public static int Compare(string a, string b)
    {
        // Both parse to four numbers, so the loop never goes past either array.
        int[] av = Parse(a);
        int[] bv = Parse(b);
        for (int i = 0; i < av.Length; i++)
        {
            if (av[i] != bv[i])
            {
                // The sign gives the order; e.g. "0.0.15" against "0.0.14" returns 1.
                return av[i] - bv[i];
            }
        }

        return 0;
    }

    private static int[] Parse(string? v)
    {
        int[] parts = new int[4];
        if (string.IsNullOrWhiteSpace(v))
        {
            return parts;
        }

        string[] segments = v.Split('.');
        for (int i = 0; i < segments.Length && i < parts.Length; i++)
        {
            // A segment like "14-beta" fails to parse and counts as 0; anything past four segments
            // is ignored.
            parts[i] = int.TryParse(segments[i], out int n) ? n : 0;
        }

        return parts;
    }
}
