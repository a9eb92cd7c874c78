// Stand-in for the game's creator server (accounts, content, community), which is not part of this
// repository. It keeps everything in memory and serves the routes the game's creator services send.
// Start: dotnet run --project stubs/CreatorServer -- --urls http://127.0.0.1:5080 [--LatestVersion 0.0.15]
using System.Text.Json;
using System.Text.Json.Nodes;
using CreatorServer;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
var app = builder.Build();
var store = new Store();
string latestVersion = app.Configuration["LatestVersion"] ?? "0.0.14";
string[] types = { "run", "room", "enemy", "encounter" };
string[] reportReasons = { "inappropriate_name", "inappropriate_content", "harassment", "spam", "broken_content", "other" };

IResult Error(int status, string code, string message, object[]? issues = null) => Results.Json(
    new { error = new { code, message, requestId = Guid.NewGuid().ToString("N") }, issues = issues ?? Array.Empty<object>() },
    statusCode: status);

string? Caller(HttpContext http)
{
    var header = http.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? store.UserForAccessToken(header[7..]) : null;
}

async Task<JsonObject?> ReadObject(HttpRequest request)
{
    try { return await JsonSerializer.DeserializeAsync<JsonObject>(request.Body); }
    catch (JsonException) { return null; }
}

string Str(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

app.MapGet("/health/ready", () => Results.Ok(new { status = "ready" }));
app.MapGet("/api/v1/game/version", () => Results.Ok(new { latestVersion }));

// ---- accounts ----
app.MapPost("/api/v1/auth/register", async (HttpRequest req) =>
{
    var body = await ReadObject(req);
    string username = Str(body, "username").Trim(), pin = Str(body, "pin");
    if (username.Length < 3 || pin.Length < 4)
        return Error(422, "validation_failed", "Usernames need 3 characters and PINs 4 digits.");
    var account = store.Register(username, pin);
    if (account is null) return Error(409, "username_taken", "That username is taken.");
    var (access, refresh) = store.IssueTokens(account.Username);
    return Results.Ok(new { accessToken = access, refreshToken = refresh, recoveryCode = account.RecoveryCode, user = new { id = account.Id, username = account.Username } });
});
app.MapPost("/api/v1/auth/login", async (HttpRequest req) =>
{
    var body = await ReadObject(req);
    var account = store.Login(Str(body, "username").Trim(), Str(body, "pin"));
    if (account is null) return Error(401, "invalid_credentials", "Wrong username or PIN.");
    var (access, refresh) = store.IssueTokens(account.Username);
    return Results.Ok(new { accessToken = access, refreshToken = refresh, user = new { id = account.Id, username = account.Username } });
});
app.MapPost("/api/v1/auth/refresh", async (HttpRequest req) =>
{
    var pair = store.Refresh(Str(await ReadObject(req), "refreshToken"));
    return pair is { } p ? Results.Ok(new { accessToken = p.Access, refreshToken = p.Refresh })
        : Error(401, "invalid_refresh_token", "Your session has expired. Sign in again.");
});
app.MapPost("/api/v1/auth/logout", (HttpContext http) =>
{
    if (Caller(http) is null) return Error(401, "unauthenticated", "Sign in first.");
    store.Revoke(http.Request.Headers.Authorization.ToString()[7..]);
    return Results.NoContent();
});
app.MapPost("/api/v1/auth/recover", async (HttpRequest req) =>
{
    var body = await ReadObject(req);
    string pin = Str(body, "pin");
    if (pin.Length < 4) return Error(422, "validation_failed", "PINs need 4 digits.");
    return store.Recover(Str(body, "recoveryCode").Trim(), pin) ? Results.Ok(new { }) : Error(404, "invalid_recovery_code", "That recovery code is not valid.");
});
app.MapGet("/api/v1/me", (HttpContext http) =>
    Caller(http) is { } user && store.Account(user) is { } a ? Results.Ok(new { id = a.Id, username = a.Username })
        : Error(401, "unauthenticated", "Sign in first."));

// ---- content ----
async Task<IResult> Upsert(HttpContext http, string type, Guid? id)
{
    if (Caller(http) is not { } user) return Error(401, "unauthenticated", "Sign in first.");
    if (!types.Contains(type)) return Error(404, "not_found", "Unknown content type.");
    var body = await ReadObject(http.Request);
    if (body is null || Str(body, "name").Length == 0) return Error(422, "validation_failed", "The definition needs a name.");
    var item = store.Upsert(type, id, user, body, out var problem);
    return item is null ? Error(problem == "forbidden" ? 403 : 404, problem!, problem == "forbidden" ? "That content belongs to someone else." : "That content does not exist.")
        : Results.Json(store.ItemJson(item), statusCode: id is null ? 201 : 200);
}
app.MapPost("/api/v1/content/{type}", (HttpContext http, string type) => Upsert(http, type, null));
app.MapPut("/api/v1/content/{type}/{id}", (HttpContext http, string type, string id) =>
    Guid.TryParse(id, out var g) ? Upsert(http, type, g) : Task.FromResult(Error(404, "not_found", "That content does not exist.")));
app.MapGet("/api/v1/content/{type}/{id}", (string type, string id) =>
    store.Find(type, id) is { } item ? Results.Ok(store.ItemJson(item)) : Error(404, "not_found", "That content does not exist."));
app.MapPost("/api/v1/content/{type}/{id}/publish", (HttpContext http, string type, string id) =>
{
    if (Caller(http) is not { } user) return Error(401, "unauthenticated", "Sign in first.");
    if (store.Find(type, id) is not { } item) return Error(404, "not_found", "That content does not exist.");
    if (item.Owner != user) return Error(403, "forbidden", "That content belongs to someone else.");
    lock (store) item.Published = true;
    return Results.Ok(store.ItemJson(item));
});
app.MapGet("/api/v1/content/run/{id}/manifest", (string id) =>
    store.Find("run", id) is { } run ? Results.Ok(store.Manifest(run)) : Error(404, "not_found", "That content does not exist."));
app.MapPost("/api/v1/content/{type}/{id}/download", (string type, string id) =>
{
    if (store.Find(type, id) is not { } item) return Error(404, "not_found", "That content does not exist.");
    lock (store) item.Downloads++;
    return Results.NoContent();
});
app.MapPost("/api/v1/content/{type}/{id}/thumbnail", async (HttpContext http, string type, string id) =>
{
    if (Caller(http) is not { } user) return Error(401, "unauthenticated", "Sign in first.");
    if (store.Find(type, id) is not { } item) return Error(404, "not_found", "That content does not exist.");
    if (item.Owner != user) return Error(403, "forbidden", "That content belongs to someone else.");
    using var ms = new MemoryStream();
    await http.Request.Body.CopyToAsync(ms);
    if (ms.Length == 0 || ms.Length > 5 * 1024 * 1024) return Error(413, "payload_too_large", "Thumbnails must be 5 MiB or smaller.");
    lock (store) item.Thumbnail = ms.ToArray();
    return Results.Ok(new { id = item.Id });
});
app.MapGet("/api/v1/thumbnails/{file}", (string file) =>
    store.Find(null, Path.GetFileNameWithoutExtension(file)) is { Thumbnail: { } png } ? Results.Bytes(png, "image/png") : Error(404, "not_found", "No thumbnail."));

// ---- community ----
app.MapGet("/api/v1/community/content", (string? type, string? q, string? tag, string? sort, int? limit, int? offset) =>
    Results.Ok(new { items = store.Browse(type, q, tag, sort, Math.Clamp(limit ?? 12, 1, 100), Math.Max(0, offset ?? 0)) }));
app.MapGet("/api/v1/community/tags", () => Results.Ok(new { tags = Array.Empty<object>() }));
app.MapMethods("/api/v1/content/{type}/{id}/favorite", new[] { "POST", "DELETE" }, (HttpContext http, string type, string id) =>
{
    if (Caller(http) is not { } user) return Error(401, "unauthenticated", "Sign in first.");
    if (store.Find(type, id) is not { } item) return Error(404, "not_found", "That content does not exist.");
    lock (store) { if (http.Request.Method == "POST") item.FavoritedBy.Add(user); else item.FavoritedBy.Remove(user); }
    return Results.NoContent();
});
app.MapGet("/api/v1/me/favorites", (HttpContext http, int? limit) =>
    Caller(http) is { } user ? Results.Ok(new { items = store.Favorites(user, Math.Clamp(limit ?? 100, 1, 100)) })
        : Error(401, "unauthenticated", "Sign in first."));
app.MapPost("/api/v1/content/{type}/{id}/report", async (HttpContext http, string type, string id) =>
{
    if (Caller(http) is not { } user) return Error(401, "unauthenticated", "Sign in first.");
    if (store.Find(type, id) is not { } item) return Error(404, "not_found", "That content does not exist.");
    var body = await ReadObject(http.Request);
    string reason = Str(body, "reason");
    if (!reportReasons.Contains(reason))
        return Error(422, "validation_failed", "Pick a reason.", new object[] { new { path = "reason", code = "invalid", message = "Unknown reason." } });
    lock (store) item.Reports.Add((user, reason, Str(body, "details")));
    return Results.Ok(new { });
});

app.Run();
