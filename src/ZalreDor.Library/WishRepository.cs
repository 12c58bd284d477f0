/*
 * Stores song wishes in a SQLite table and reads them back as TrackWish records. Each public
 * method opens its own short-lived connection, so no connection state is shared between calls.
 * InitializeAsync has to run once before the other methods, because only it creates the table and
 * indexes. A wish counts as open until its status is Played, Skipped or NotFound. AddOrVoteAsync
 * merges a repeat request into the newest open wish for the same track instead of adding a second
 * row.
 */
using System.Data.Common;
using ZalreDor.Core.Models;
using Microsoft.Data.Sqlite;

namespace ZalreDor.Library;

public sealed class WishRepository
{
    private readonly string _connectionString;

    public WishRepository(string databasePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // Ids, track ids and timestamps are stored as text. CreatedAt uses the round-trip "O"
        // format, so the CreatedAt ordering in the queries below is a text comparison.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    public async Task InitializeAsync()
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // IF NOT EXISTS lets this run on every start without touching an existing table or its
        // rows.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS TrackWishes (
  Id TEXT PRIMARY KEY,
  TrackId TEXT NOT NULL,
  Title TEXT NOT NULL,
  Artist TEXT NOT NULL,
  RequestedBy TEXT,
  Priority INTEGER NOT NULL,
  Timing INTEGER NOT NULL,
  Status INTEGER NOT NULL,
  Votes INTEGER NOT NULL DEFAULT 1,
  CompatibilityScore REAL,
  Note TEXT,
  CreatedAt TEXT NOT NULL,
  PlayedAt TEXT
);
CREATE INDEX IF NOT EXISTS IX_TrackWishes_StatusCreated ON TrackWishes(Status, CreatedAt);
CREATE INDEX IF NOT EXISTS IX_TrackWishes_TrackIdStatus ON TrackWishes(TrackId, Status);
""";
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the stored wish after the vote or the insert, not the arguments as passed.
    /// </summary>
    public async Task<TrackWish> AddOrVoteAsync(TrackMetadata track, string? requestedBy, WishPriority priority, WishTiming timing, string? note = null)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();

        var lookup = connection.CreateCommand();
        // The column ordinals here differ from Read: Id is 0, Priority is 2 and Votes is 5. Only
        // the newest open wish for the track is picked.
        lookup.CommandText = """
SELECT Id, RequestedBy, Priority, Timing, Status, Votes, CompatibilityScore, Note, CreatedAt, PlayedAt
FROM TrackWishes
WHERE TrackId=$trackId AND Status NOT IN ($played,$skipped,$notFound)
ORDER BY CreatedAt DESC LIMIT 1;
""";
        lookup.Parameters.AddWithValue("$trackId", track.Id.ToString());
        lookup.Parameters.AddWithValue("$played", (int)WishStatus.Played);
        lookup.Parameters.AddWithValue("$skipped", (int)WishStatus.Skipped);
        lookup.Parameters.AddWithValue("$notFound", (int)WishStatus.NotFound);
        await using (var reader = await lookup.ExecuteReaderAsync())
        {
            if (await reader.ReadAsync())
            {
                var existingId = Guid.Parse(reader.GetString(0));
                // Each repeat request adds one vote. For example, a stored count of 3 becomes 4.
                var votes = reader.GetInt32(5) + 1;
                var existingPriority = (WishPriority)reader.GetInt32(2);
                // The larger enum value wins, so a repeat request can raise the priority but never
                // lower it. Timing, Title and Artist keep their stored values.
                var newPriority = priority > existingPriority ? priority : existingPriority;
                // The reader has to be closed before another command runs on the same connection.
                await reader.DisposeAsync();
                var update = connection.CreateCommand();
                // COALESCE keeps the stored requester and note when the new ones are blank,
                // because EmptyToNull turns blank input into NULL.
                update.CommandText = "UPDATE TrackWishes SET Votes=$votes, Priority=$priority, RequestedBy=COALESCE($by,RequestedBy), Note=COALESCE($note,Note) WHERE Id=$id";
                update.Parameters.AddWithValue("$votes", votes);
                update.Parameters.AddWithValue("$priority", (int)newPriority);
                Add(update, "$by", EmptyToNull(requestedBy));
                Add(update, "$note", EmptyToNull(note));
                update.Parameters.AddWithValue("$id", existingId.ToString());
                await update.ExecuteNonQueryAsync();
                // The merged row is read back through a second connection, so the result has the
                // vote count and priority that were just written.
                return (await GetByIdAsync(existingId))!;
            }
        }

        // A new wish starts as Waiting with one vote and no score or PlayedAt. Blank requester and
        // note strings are stored as NULL, and others are trimmed.
        var wish = new TrackWish(Guid.NewGuid(), track.Id, track.Title, track.Artist, EmptyToNull(requestedBy), priority, timing, WishStatus.Waiting, 1, null, EmptyToNull(note), DateTimeOffset.Now, null);
        var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO TrackWishes(Id,TrackId,Title,Artist,RequestedBy,Priority,Timing,Status,Votes,CompatibilityScore,Note,CreatedAt,PlayedAt)
VALUES($id,$trackId,$title,$artist,$by,$priority,$timing,$status,$votes,$score,$note,$created,$played);
""";
        Bind(command, wish);
        await command.ExecuteNonQueryAsync();
        return wish;
    }

    public async Task<IReadOnlyList<TrackWish>> GetAllAsync()
    {
        var result = new List<TrackWish>();
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
SELECT Id,TrackId,Title,Artist,RequestedBy,Priority,Timing,Status,Votes,CompatibilityScore,Note,CreatedAt,PlayedAt
FROM TrackWishes
ORDER BY CASE Status WHEN 6 THEN 2 WHEN 7 THEN 3 ELSE 1 END,
         Priority DESC, Votes DESC, CreatedAt ASC;
""";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result.Add(Read(reader));
        return result;
    }

    public async Task<IReadOnlyList<TrackWish>> GetActiveAsync()
    {
        // Filters in memory after the full read, so the order from GetAllAsync is kept.
        return (await GetAllAsync()).Where(wish => wish.Status is not WishStatus.Played and not WishStatus.Skipped and not WishStatus.NotFound).ToArray();
    }

    /// <summary>
    /// Changes every wish for the track that is still open. If none is open, nothing happens and no
    /// error is raised.
    /// </summary>
    public async Task UpdateStatusByTrackIdAsync(Guid trackId, WishStatus status)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
UPDATE TrackWishes
SET Status=$status,
    PlayedAt=$played
WHERE TrackId=$trackId
  AND Status NOT IN ($alreadyPlayed,$skipped,$notFound);
""";
        command.Parameters.AddWithValue("$status", (int)status);
        // PlayedAt is stamped only for Played. Any other status clears it to null.
        Add(command, "$played", status == WishStatus.Played ? DateTimeOffset.Now.ToString("O") : null);
        command.Parameters.AddWithValue("$trackId", trackId.ToString());
        command.Parameters.AddWithValue("$alreadyPlayed", (int)WishStatus.Played);
        command.Parameters.AddWithValue("$skipped", (int)WishStatus.Skipped);
        command.Parameters.AddWithValue("$notFound", (int)WishStatus.NotFound);
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateStatusAsync(Guid id, WishStatus status)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE TrackWishes SET Status=$status, PlayedAt=$played WHERE Id=$id";
        command.Parameters.AddWithValue("$status", (int)status);
        // Unlike the update by track, this overwrites the status whatever it currently is,
        // including closed ones. PlayedAt follows the same rule: it is stamped only for
        // Played.
        Add(command, "$played", status == WishStatus.Played ? DateTimeOffset.Now.ToString("O") : null);
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// No status check: the priority changes even on a closed wish. An unknown id changes nothing.
    /// </summary>
    public async Task UpdatePriorityAsync(Guid id, WishPriority priority)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "UPDATE TrackWishes SET Priority=$priority WHERE Id=$id";
        command.Parameters.AddWithValue("$priority", (int)priority);
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteAsync(Guid id)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM TrackWishes WHERE Id=$id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the number of rows removed, which is 0 on an empty table.
    /// </summary>
    public async Task<int> DeleteAllAsync()
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM TrackWishes";
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    private async Task<TrackWish?> GetByIdAsync(Guid id)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT Id,TrackId,Title,Artist,RequestedBy,Priority,Timing,Status,Votes,CompatibilityScore,Note,CreatedAt,PlayedAt FROM TrackWishes WHERE Id=$id";
        command.Parameters.AddWithValue("$id", id.ToString());
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? Read(reader) : null;
    }

    /// <summary>
    /// Maps a row from a 13-column SELECT in table order. The column lists in GetAllAsync and
    /// GetByIdAsync have to keep that order. A PlayedAt that is NULL or cannot be parsed becomes
    /// null.
    /// </summary>
    private static TrackWish Read(SqliteDataReader reader) => new(
        Guid.Parse(reader.GetString(0)),
        Guid.Parse(reader.GetString(1)),
        reader.GetString(2),
        reader.GetString(3),
        GetString(reader, 4),
        (WishPriority)reader.GetInt32(5),
        (WishTiming)reader.GetInt32(6),
        (WishStatus)reader.GetInt32(7),
        reader.GetInt32(8),
        GetDouble(reader, 9),
        GetString(reader, 10),
        DateTimeOffset.Parse(reader.GetString(11)),
        DateTimeOffset.TryParse(GetString(reader, 12), out var played) ? played : null);

    /// <summary>
    /// Parameter names match the INSERT in AddOrVoteAsync. Optional fields go through Add so that
    /// null is stored as SQL NULL.
    /// </summary>
    private static void Bind(SqliteCommand command, TrackWish wish)
    {
        command.Parameters.AddWithValue("$id", wish.Id.ToString());
        command.Parameters.AddWithValue("$trackId", wish.TrackId.ToString());
        command.Parameters.AddWithValue("$title", wish.Title);
        command.Parameters.AddWithValue("$artist", wish.Artist);
        Add(command, "$by", wish.RequestedBy);
        command.Parameters.AddWithValue("$priority", (int)wish.Priority);
        command.Parameters.AddWithValue("$timing", (int)wish.Timing);
        command.Parameters.AddWithValue("$status", (int)wish.Status);
        command.Parameters.AddWithValue("$votes", wish.Votes);
        Add(command, "$score", wish.CompatibilityScore);
        Add(command, "$note", wish.Note);
        command.Parameters.AddWithValue("$created", wish.CreatedAt.ToString("O"));
        Add(command, "$played", wish.PlayedAt?.ToString("O"));
    }

    /// <summary>
    /// Whitespace-only input becomes null. For example, "  " gives null and " Ann " gives "Ann".
    /// </summary>
    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Passes DBNull.Value in place of a null so the parameter binds as SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    /// <summary>
    /// Lets nullable text columns come back as null rather than being read as a string.
    /// </summary>
    private static string? GetString(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
    private static double? GetDouble(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetDouble(index);
}
