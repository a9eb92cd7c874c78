using System.Text.Json;
using Melreren.Creator.Api.Dtos;
using Melreren.Creator.Domain;
using Melreren.Creator.Mapping;
using Melreren.Creator.Persistence;
using Melreren.Creator.Runtime;
using Melreren.Liquids;
using Xunit;

namespace Melreren.Tests;

public sealed class CreatorLocalTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "melreren-drafts-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void DraftIsSavedListedLoadedAndDeleted()
    {
        var repo = new LocalContentRepository(_root);
        var enemy = EnemyDocument.CreateDefault("bomber");
        enemy.Name = "Boomer";
        enemy.HpScale = 2.5f;
        enemy.ModifiedUtc = DateTime.UnixEpoch;
        repo.Save(enemy);

        var summary = Assert.Single(repo.List(CreatorContentType.Enemy));
        Assert.Equal(enemy.Id, summary.Id);
        Assert.Equal("Boomer", summary.Name);
        Assert.True(summary.ModifiedUtc > DateTime.UtcNow.AddMinutes(-1));
        Assert.Empty(repo.List(CreatorContentType.Room));

        var loaded = repo.Load<EnemyDocument>(CreatorContentType.Enemy, enemy.Id)!;
        Assert.Equal("bomber", loaded.ArchetypeId);
        Assert.Equal(2.5f, loaded.HpScale);

        File.WriteAllText(Path.Combine(Path.GetDirectoryName(repo.DraftPath(CreatorContentType.Enemy, enemy.Id))!, "broken.json"), "{");
        Assert.Single(repo.List(CreatorContentType.Enemy));

        repo.Delete(CreatorContentType.Enemy, enemy.Id);
        Assert.Null(repo.Load<EnemyDocument>(CreatorContentType.Enemy, enemy.Id));
        Assert.Empty(repo.List(CreatorContentType.Enemy));
    }

    [Fact]
    public void OldDraftLoadsMigratedAndANewerOneIsLeftAlone()
    {
        var repo = new LocalContentRepository(_root);
        var oldId = Guid.NewGuid();
        File.WriteAllText(repo.DraftPath(CreatorContentType.Room, oldId), $"{{\"id\":\"{oldId}\",\"type\":\"room\",\"name\":\"Old\",\"schemaVersion\":1}}");
        var migrated = repo.Load<RoomDocument>(CreatorContentType.Room, oldId)!;
        Assert.Equal(3, migrated.SchemaVersion);
        Assert.Equal("stone", migrated.GetCell(5, RoomDocument.DefaultRows - 1));

        var newId = Guid.NewGuid();
        var newerText = $"{{\"id\":\"{newId}\",\"type\":\"room\",\"name\":\"Future\",\"schemaVersion\":9}}";
        var newerPath = repo.DraftPath(CreatorContentType.Room, newId);
        File.WriteAllText(newerPath, newerText);
        Assert.Null(repo.Load<RoomDocument>(CreatorContentType.Room, newId));
        Assert.Equal(newerText, File.ReadAllText(newerPath));
    }

    private static ContentItemDto Item(Guid id, string type, string bodyJson) => new()
    {
        Id = id, Type = type, Name = "Published", CreatedAt = DateTime.UnixEpoch, UpdatedAt = DateTime.UnixEpoch,
        CurrentVersion = new ContentVersionDto { Id = Guid.NewGuid(), VersionNumber = 1, SchemaVersion = 3, Definition = JsonDocument.Parse(bodyJson).RootElement.Clone() },
    };

    [Fact]
    public void DocumentsGoThroughTheirWireBodyAndBack()
    {
        var room = RoomDocument.CreateDefault();
        room.Name = "Published";
        room.SetCell(3, 4, "ember");
        room.LiquidRegions.Add(new LiquidRegionData { X = 2, Y = 50, Width = 10, Height = 4, LiquidId = "acid", Fill = 0.5f });
        room.LiquidSources.Add(new LiquidSourceData { Id = "s1", LiquidId = "water", CellX = 4, CellY = 10, DirectionY = 1f });
        room.LiquidDrains.Add(new LiquidDrainData { Id = "d1", X = 1, Y = 58, AcceptedLiquidIds = { "water" } });
        room.LiquidCurrents.Add(new LiquidCurrentData { Id = "c1", X = 5, Y = 5, Strength = 30f });
        var (roomBack, roomError) = RoomApiMapper.TryMaterialize(Item(room.Id, "room", RoomApiMapper.CanonicalBodyJson(room)));
        Assert.Null(roomError);
        Assert.Equal(RoomApiMapper.CanonicalBodyJson(room), RoomApiMapper.CanonicalBodyJson(roomBack!));

        var enemy = EnemyDocument.CreateDefault("sludge");
        enemy.SizeClass = Melreren.Enemies.SludgeEnemy.SizeClass.Giant;
        enemy.SpeedScale = 1.5f;
        enemy.Name = "Published";
        var (enemyBack, enemyError) = EnemyApiMapper.TryMaterialize(Item(enemy.Id, "enemy", EnemyApiMapper.CanonicalBodyJson(enemy)));
        Assert.Null(enemyError);
        Assert.Equal(EnemyApiMapper.CanonicalBodyJson(enemy), EnemyApiMapper.CanonicalBodyJson(enemyBack!));

        var remoteRoom = Guid.NewGuid();
        var encounter = EncounterDocument.CreateDefault(Guid.NewGuid());
        encounter.Name = "Published";
        encounter.Placements.Add(new EnemyPlacement { ArchetypeId = "mimic", X = 300, Y = 600 });
        encounter.Actions.Add(new EncounterActionData { Time = 2f, ActionId = "enable_source", TargetId = "s1" });
        var (encounterBack, encounterError) = EncounterApiMapper.TryMaterialize(Item(encounter.Id, "encounter", EncounterApiMapper.CanonicalBodyJson(encounter, remoteRoom)));
        Assert.Null(encounterError);
        Assert.Equal(remoteRoom, encounterBack!.RoomId);
        Assert.Equal(EncounterApiMapper.CanonicalBodyJson(encounter, remoteRoom), EncounterApiMapper.CanonicalBodyJson(encounterBack, remoteRoom));
    }

    [Fact]
    public void MaterializeRejectsWhatThisGameCannotBuild()
    {
        var unknownEnemy = EnemyApiMapper.CanonicalBodyJson(EnemyDocument.CreateDefault("sludge")).Replace("\"sludge\"", "\"dragon\"");
        Assert.Contains("dragon", EnemyApiMapper.TryMaterialize(Item(Guid.NewGuid(), "enemy", unknownEnemy)).error);

        var tooStrong = EnemyDocument.CreateDefault("sludge");
        tooStrong.HpScale = 9f;
        Assert.NotNull(EnemyApiMapper.TryMaterialize(Item(Guid.NewGuid(), "enemy", EnemyApiMapper.CanonicalBodyJson(tooStrong))).error);

        var badRoom = EncounterApiMapper.CanonicalBodyJson(EncounterDocument.CreateDefault(Guid.Empty), Guid.Empty).Replace(Guid.Empty.ToString(), "nowhere");
        Assert.NotNull(EncounterApiMapper.TryMaterialize(Item(Guid.NewGuid(), "encounter", badRoom)).error);
    }

    [Fact]
    public void PaintedLiquidCellsCoverOnlyWhatWasPainted()
    {
        var regions = new List<LiquidRegionData>();
        LiquidRegionOps.AddCell(regions, 0, 0, "water");
        LiquidRegionOps.AddCell(regions, 1, 0, "water");
        LiquidRegionOps.AddCell(regions, 2, 1, "water");

        Assert.Equal(new Microsoft.Xna.Framework.Rectangle(0, 0, 2, 1), regions[0].Bounds);
        Assert.True(LiquidRegionOps.CoveredBy(regions, 2, 1, "water"));
        Assert.False(LiquidRegionOps.CoveredBy(regions, 1, 1, "water"));
    }
}
