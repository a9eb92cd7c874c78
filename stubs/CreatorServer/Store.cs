// Stand-in for the game's creator server: the in-memory accounts, tokens and content behind
// Program.cs's routes. Nothing is persisted; a restart starts empty.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CreatorServer;

public sealed record Account(string Id, string Username, string RecoveryCode)
{
    public string PinHash { get; set; } = "";
}

public sealed record ContentVersion(Guid Id, int VersionNumber, int SchemaVersion, JsonNode Definition);

public sealed class ContentItem
{
    public Guid Id { get; init; }
    public string Type { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; set; }
    public List<ContentVersion> Versions { get; } = new();
    public bool Published { get; set; }
    public int Downloads { get; set; }
    public byte[]? Thumbnail { get; set; }
    public HashSet<string> FavoritedBy { get; } = new();
    public List<(string User, string Reason, string Details)> Reports { get; } = new();
}

/// <summary>Every method locks the store, so concurrent requests see consistent state.</summary>
public sealed class Store
{
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _accessTokens = new();
    private readonly Dictionary<string, (string User, string Access)> _refreshTokens = new();
    private readonly Dictionary<Guid, ContentItem> _items = new();

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    /// <summary>Four groups of five from A-Z and 0-9 joined by '-': the 23 characters the game's Recover form takes.</summary>
    private static string RecoveryCode() =>
        string.Join('-', RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 20).Chunk(5).Select(c => new string(c)));
    private static string Hash(string pin) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(pin)));

    public Account? Register(string username, string pin)
    {
        lock (this)
        {
            if (_accounts.ContainsKey(username)) return null;
            var account = new Account(Guid.NewGuid().ToString(), username, RecoveryCode()) { PinHash = Hash(pin) };
            _accounts[username] = account;
            return account;
        }
    }

    public Account? Login(string username, string pin)
    {
        lock (this) return _accounts.TryGetValue(username, out var a) && a.PinHash == Hash(pin) ? a : null;
    }

    public Account? Account(string username)
    {
        lock (this) return _accounts.GetValueOrDefault(username);
    }

    public bool Recover(string recoveryCode, string pin)
    {
        lock (this)
        {
            var account = _accounts.Values.FirstOrDefault(a => a.RecoveryCode == recoveryCode);
            if (account is null) return false;
            account.PinHash = Hash(pin);
            return true;
        }
    }

    public (string Access, string Refresh) IssueTokens(string username)
    {
        lock (this)
        {
            string access = Token(), refresh = Token();
            _accessTokens[access] = username;
            _refreshTokens[refresh] = (username, access);
            return (access, refresh);
        }
    }

    /// <summary>Rotates the pair: the old refresh token and its access token stop working.</summary>
    public (string Access, string Refresh)? Refresh(string refreshToken)
    {
        lock (this)
        {
            if (!_refreshTokens.Remove(refreshToken, out var old)) return null;
            _accessTokens.Remove(old.Access);
            return IssueTokens(old.User);
        }
    }

    public void Revoke(string accessToken)
    {
        lock (this)
        {
            _accessTokens.Remove(accessToken);
            foreach (var key in _refreshTokens.Where(p => p.Value.Access == accessToken).Select(p => p.Key).ToList())
                _refreshTokens.Remove(key);
        }
    }

    public string? UserForAccessToken(string token)
    {
        lock (this) return _accessTokens.GetValueOrDefault(token);
    }

    /// <summary>Creates an item (id null) or adds a version to the caller's own item; problem says why not.</summary>
    public ContentItem? Upsert(string type, Guid? id, string user, JsonObject body, out string? problem)
    {
        lock (this)
        {
            problem = null;
            var now = DateTime.UtcNow;
            ContentItem item;
            if (id is null)
            {
                item = new ContentItem { Id = Guid.NewGuid(), Type = type, Owner = user, CreatedAt = now };
                _items[item.Id] = item;
            }
            else if (!_items.TryGetValue(id.Value, out item!) || item.Type != type) { problem = "not_found"; return null; }
            else if (item.Owner != user) { problem = "forbidden"; return null; }

            item.Name = body["name"]!.GetValue<string>();
            item.Description = body["description"]?.GetValue<string>();
            item.UpdatedAt = now;
            int schema = body["schemaVersion"] is JsonValue v && v.TryGetValue(out int s) ? s : 1;
            item.Versions.Add(new ContentVersion(Guid.NewGuid(), item.Versions.Count + 1, schema, body.DeepClone()));
            return item;
        }
    }

    /// <summary>Finds an item by an id with or without hyphens, of the given type when one is named.</summary>
    public ContentItem? Find(string? type, string id)
    {
        lock (this)
            return Guid.TryParse(id, out var g) && _items.TryGetValue(g, out var item) && (type is null || item.Type == type) ? item : null;
    }

    private static string? ThumbnailUrl(ContentItem item) => item.Thumbnail is null ? null : $"/api/v1/thumbnails/{item.Id:N}.png";

    public object ItemJson(ContentItem item)
    {
        lock (this)
        {
            var v = item.Versions[^1];
            return new
            {
                id = item.Id, type = item.Type, name = item.Name, description = item.Description,
                createdAt = item.CreatedAt, updatedAt = item.UpdatedAt, thumbnailUrl = ThumbnailUrl(item),
                currentVersion = new { id = v.Id, versionNumber = v.VersionNumber, schemaVersion = v.SchemaVersion, definition = v.Definition },
            };
        }
    }

    private object CommunityJson(ContentItem item) => new
    {
        id = item.Id, type = item.Type, name = item.Name, description = item.Description,
        ownerUsername = item.Owner, tags = Array.Empty<string>(), downloadCount = item.Downloads,
        playCount = 0, clearCount = 0, createdAt = item.CreatedAt, thumbnailUrl = ThumbnailUrl(item),
    };

    /// <summary>The run, each encounter its stages name, and each of their rooms; ids that resolve
    /// to nothing are listed as missing.</summary>
    public object Manifest(ContentItem run)
    {
        lock (this)
        {
            var items = new List<object> { ItemJson(run) };
            var missing = new List<string>();
            var stageIds = run.Versions[^1].Definition["stageIds"]?.AsArray() ?? new JsonArray();
            foreach (var stage in stageIds)
            {
                var encounter = Find("encounter", stage?.GetValue<string>() ?? "");
                if (encounter is null) { missing.Add(stage?.ToString() ?? ""); continue; }
                items.Add(ItemJson(encounter));
                var roomId = encounter.Versions[^1].Definition["roomId"]?.GetValue<string>() ?? "";
                if (Find("room", roomId) is { } room) items.Add(ItemJson(room));
                else missing.Add(roomId);
            }
            return new { items, missing };
        }
    }

    public List<object> Browse(string? type, string? q, string? tag, string? sort, int limit, int offset)
    {
        lock (this)
        {
            IEnumerable<ContentItem> query = _items.Values.Where(i => i.Published);
            if (!string.IsNullOrEmpty(type)) query = query.Where(i => i.Type == type);
            if (!string.IsNullOrWhiteSpace(q))
                query = query.Where(i => i.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (i.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
            // No item carries tags here, so a tag filter matches nothing.
            if (!string.IsNullOrEmpty(tag)) query = query.Where(_ => false);
            query = sort switch
            {
                "downloads" => query.OrderByDescending(i => i.Downloads).ThenByDescending(i => i.CreatedAt),
                _ => query.OrderByDescending(i => i.CreatedAt),
            };
            return query.Skip(offset).Take(limit).Select(CommunityJson).ToList();
        }
    }

    public List<object> Favorites(string user, int limit)
    {
        lock (this) return _items.Values.Where(i => i.FavoritedBy.Contains(user)).Take(limit).Select(CommunityJson).ToList();
    }
}
