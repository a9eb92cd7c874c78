using System.IO;
using System.Text;
using System.Text.Json;

namespace Melreren.Creator.Auth;

/// <summary>
/// The one place this box keeps a session: a small JSON file in the user's documents, so the player is asked for their PIN once rather than on every launch. The
/// access token and the refresh token live together — half a session is useless, since one without the other cannot be renewed.
/// </summary>
/// <remarks>
/// The rest of the game takes a <c>CreatorSession</c> and never learns a path, so the storage can be swapped or encrypted here without anything else noticing.
/// </remarks>
public sealed class CreatorTokenStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    public string FilePath { get; }

    /// <param name="filePath">Where to keep the session; defaults to a Creator folder under the user's documents.</param>
    public CreatorTokenStore(string? filePath = null)
    {
        // With no path given, the file defaults to Documents/Melreren/Creator/session.json under
        // the user's documents folder.
        FilePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Melreren", "Creator", "session.json");
    }

    /// <summary>The saved session, or <c>null</c> when there is none — including a file too damaged to use, which is set aside rather than deleted.</summary>
    public CreatorSession? Load()
    {
        if (!File.Exists(FilePath))
        {
            return null;
        }

        try
        {
            FileSession? stored = JsonSerializer.Deserialize<FileSession>(File.ReadAllText(FilePath), Options);
            // A file that parses but lacks either token is treated as no session and returns null.
            // It is left in place rather than quarantined, and the next save overwrites it.
            if (stored is null || string.IsNullOrWhiteSpace(stored.AccessToken) || string.IsNullOrWhiteSpace(stored.RefreshToken))
            {
                return null;
            }

            return new CreatorSession
            {
                PlayerId = stored.PlayerId,
                Username = stored.Username,
                AccessToken = stored.AccessToken,
                RefreshToken = stored.RefreshToken,
                AccessTokenExpiresAtUtc = stored.AccessTokenExpiresAtUtc,
            };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, IO and access errors move the file aside. Any other exception reaches the
            // caller.
            Quarantine(ex);
            return null;
        }
    }

    /// <summary>
    /// Writes the session atomically: the file is replaced whole, through a sibling temporary file that is flushed to disk before it is swapped into place, so a crash
    /// mid-save can never leave a half-written file where a good one used to be.
    /// </summary>
    public void Save(CreatorSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Creates the folder on the first save. Doing so is harmless when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string json = JsonSerializer.Serialize(ToFile(session), Options);

        // A unique sibling name, so two overlapping saves cannot collide on one temporary file and break the swap that follows.
        string temporaryPath = FilePath + $".{Guid.NewGuid():N}.tmp";
        // FileShare.None keeps other handles off the temporary file while it is being written.
        using (FileStream stream = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
        {
            writer.Write(json);
            writer.Flush();
            // Flushing the writer only reaches the stream. flushToDisk asks the OS to commit the
            // bytes before the swap, so the file that gets swapped in is complete.
            stream.Flush(flushToDisk: true);
        }

        // File.Replace needs an existing destination, so the very first save moves the temporary
        // file into place instead.
        if (File.Exists(FilePath))
        {
            File.Replace(temporaryPath, FilePath, destinationBackupFileName: null);
        }
        else
        {
            File.Move(temporaryPath, FilePath);
        }
    }

    /// <summary>
    /// Forgets the session: the next launch asks for the PIN again. Failures are swallowed, because this runs on the way out and the state the caller cares about is that
    /// there is no session — a leftover file that cannot be deleted must not turn sign-out into an exception.
    /// </summary>
    public void Clear()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch
        {
            // Best-effort delete during sign-out.
        }
    }

    /// <summary>
    /// Moves a damaged file aside under a timestamped name rather than overwriting it, so a manually edited or corrupt session can be inspected after the fact and the next
    /// save starts clean. Failures are swallowed for the same reason as <see cref="Clear"/> — the caller's fallback is signing in again, which the absence of the session
    /// already invites.
    /// </summary>
    private void Quarantine(Exception reason)
    {
        // The UTC timestamp goes down to milliseconds, giving a name such as
        // session.json.corrupt-20240101120000123. Repeated quarantines therefore seldom collide.
        string destination = FilePath + $".corrupt-{DateTime.UtcNow:yyyyMMddHHmmssfff}";
        try
        {
            File.Move(FilePath, destination);
        }
        catch
        {
            // Best-effort quarantine.
        }
    }

    /// <summary>The on-disk shape. Kept apart from <see cref="CreatorSession"/> so the file's field names are fixed, and renaming a session member cannot silently
    /// break restoring one already saved.</summary>
    private sealed record FileSession(
        [property: System.Text.Json.Serialization.JsonPropertyName("playerId")] string PlayerId,
        [property: System.Text.Json.Serialization.JsonPropertyName("username")] string Username,
        [property: System.Text.Json.Serialization.JsonPropertyName("accessToken")] string AccessToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("refreshToken")] string RefreshToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("accessTokenExpiresAtUtc")] DateTime AccessTokenExpiresAtUtc);

    /// <summary>
    /// All five fields are copied one to one, so a session written here loads back with the same
    /// values.
    /// </summary>
    private static FileSession ToFile(CreatorSession session)
    {
        return new FileSession(session.PlayerId, session.Username, session.AccessToken, session.RefreshToken, session.AccessTokenExpiresAtUtc);
    }
}
