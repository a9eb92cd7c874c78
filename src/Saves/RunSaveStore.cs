using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Melreren.Saves;

/// <summary>What the slot picker shows of a save without restoring it.</summary>
public sealed record RunSaveMeta(DateTime SavedAtUtc, int RoomsVisited, float TimeSurvived);

/// <summary>
/// Three run-save slots, one JSON file each, in a Saves folder beside the settings file
/// (Documents/Melreren/Saves). A missing or corrupt file reads as an empty slot.
/// </summary>
public sealed class RunSaveStore
{
    public const int SlotCount = 3;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private readonly string _root;

    public RunSaveStore(string? root = null)
    {
        _root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Melreren", "Saves");
    }

    public string SlotPath(int slot) => Path.Combine(_root, $"slot{slot}.json");

    /// <summary>True when any slot holds a readable save.</summary>
    public bool AnySave
    {
        get
        {
            for (int slot = 1; slot <= SlotCount; slot++)
                if (Load(slot) is not null) return true;
            return false;
        }
    }

    /// <summary>Writes through a temp file and swaps it in; errors reach the caller.</summary>
    public void Save(int slot, RunSaveData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentOutOfRangeException.ThrowIfLessThan(slot, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(slot, SlotCount);
        Directory.CreateDirectory(_root);
        var dest = SlotPath(slot);
        var tempPath = dest + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(tempPath, JsonSerializer.Serialize(data, Options), new UTF8Encoding(false));
        if (File.Exists(dest))
            File.Replace(tempPath, dest, destinationBackupFileName: null);
        else
            File.Move(tempPath, dest);
    }

    /// <summary>Null when the slot is empty, unreadable or of a newer layout.</summary>
    public RunSaveData? Load(int slot)
    {
        var path = SlotPath(slot);
        if (slot < 1 || slot > SlotCount || !File.Exists(path)) return null;
        try
        {
            var data = JsonSerializer.Deserialize<RunSaveData>(File.ReadAllText(path), Options);
            return data is null || data.SchemaVersion > RunSaveData.CurrentSchemaVersion ? null : data;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public RunSaveMeta? GetMeta(int slot)
    {
        var data = Load(slot);
        return data is null ? null : new RunSaveMeta(data.SavedAtUtc, data.VisitedNodes.Count, data.Stats.TimeSurvived);
    }

    public static string FormatMeta(RunSaveMeta meta)
    {
        int t = (int)meta.TimeSurvived;
        return $"Room {meta.RoomsVisited}  {t / 60:00}:{t % 60:00}  {meta.SavedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
    }
}
