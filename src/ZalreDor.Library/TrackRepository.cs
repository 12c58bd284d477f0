/*
 * Keeps a SQLite catalogue of audio tracks, keyed by file path, plus a list of excluded folders.
 * Each public method opens its own connection through OpenConnectionAsync and disposes it when
 * done; the only shared state is the connection string built in the constructor. InitializeAsync
 * must run before any other call, because it switches the file to WAL, creates the tables and
 * indexes, adds columns that older files lack, and stamps analysed legacy rows. Upserts record the
 * file's current size and write time together with version stamps derived from the analysis state,
 * and GetFileStatesAsync reads these back per path with flags telling whether analysis and
 * inventory are complete at the current versions. DeleteFolderAsync records a folder as excluded
 * and removes its tracks in one transaction, then checks that none remain.
 */
using System.Data.Common;
using ZalreDor.Core.Models;
using Microsoft.Data.Sqlite;

namespace ZalreDor.Library;

/// <summary>
/// SQLite-Dateikatalog mit WAL-Modus.
/// </summary>
public sealed class TrackRepository
{
    /// <summary>
    /// Version stamps written by ConfigureUpsertCommand. GetFileStatesAsync counts a row as
    /// complete only when its stored stamp is at least the matching constant, so raising one marks
    /// every existing row incomplete until it is upserted again.
    /// </summary>
    public const int CurrentAnalysisVersion = 1;
    public const int CurrentInventoryVersion = 1;
    private readonly string _connectionString;

    /// <summary>
    /// SQLite's ReadWriteCreate mode creates a missing database file but not missing folders, so
    /// the containing folder is created first.
    /// </summary>
    public TrackRepository(string databasePath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
    }

    public async Task InitializeAsync()
    {
        // The table is created with every column, but IF NOT EXISTS leaves an existing older table
        // untouched; the EnsureColumnAsync calls below close that gap.
        await using var connection = await OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        var pragma = connection.CreateCommand();
        // FilePath UNIQUE is the conflict target of the upsert. ExcludedFolders compares paths
        // without case, so folders differing only in case share one row.
        pragma.CommandText = """
        PRAGMA journal_mode=WAL;
        PRAGMA synchronous=NORMAL;
        PRAGMA busy_timeout=15000;
        CREATE TABLE IF NOT EXISTS Tracks (
          Id TEXT PRIMARY KEY, FilePath TEXT NOT NULL UNIQUE, Title TEXT NOT NULL, Artist TEXT NOT NULL,
          Album TEXT, Bpm REAL, MusicalKey TEXT, IntegratedLufs REAL, TruePeakDbtp REAL, Isrc TEXT, Genre TEXT,
          DurationMs INTEGER, CoverPath TEXT, Energy REAL NOT NULL DEFAULT 0, VocalShare REAL NOT NULL DEFAULT 0,
          StartType INTEGER NOT NULL DEFAULT 0, EndType INTEGER NOT NULL DEFAULT 0, AnalysisState INTEGER NOT NULL DEFAULT 0,
          Fingerprint TEXT, FileSize INTEGER NOT NULL DEFAULT 0, LastWriteUtc TEXT, LastWriteUtcTicks INTEGER NOT NULL DEFAULT 0,
          AnalysisVersion INTEGER NOT NULL DEFAULT 0, InventoryVersion INTEGER NOT NULL DEFAULT 0,
          AnalyzedAt TEXT, Error TEXT, Version TEXT, Composer TEXT, Lyricist TEXT,
          Arranger TEXT, Publisher TEXT, WorkNumber TEXT);
        CREATE INDEX IF NOT EXISTS IX_Tracks_ArtistTitle ON Tracks(Artist, Title);
        CREATE INDEX IF NOT EXISTS IX_Tracks_Fingerprint ON Tracks(Fingerprint);
        CREATE TABLE IF NOT EXISTS ExcludedFolders (
          FolderPath TEXT PRIMARY KEY COLLATE NOCASE,
          ExcludedAtUtc TEXT NOT NULL);
        """;
        await pragma.ExecuteNonQueryAsync().ConfigureAwait(false);

        // Each call re-reads the column list and adds the column only if it is absent, so running
        // this on every start is harmless. Rows that existed before a column was added receive its
        // default, such as 0 for LastWriteUtcTicks.
        await EnsureColumnAsync(connection, "LastWriteUtcTicks", "INTEGER NOT NULL DEFAULT 0").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "AnalysisVersion", "INTEGER NOT NULL DEFAULT 0").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "InventoryVersion", "INTEGER NOT NULL DEFAULT 0").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "Version", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "Composer", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "Lyricist", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "Arranger", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "Publisher", "TEXT").ConfigureAwait(false);
        await EnsureColumnAsync(connection, "WorkNumber", "TEXT").ConfigureAwait(false);

        // Stamps rows that are fully analysed but still carry version 0 with the current version,
        // so they are not analysed again. Stamped rows no longer match the filter, so running this
        // on every start changes nothing further. It must run after the columns above exist.
        var legacy = connection.CreateCommand();
        legacy.CommandText = """
        UPDATE Tracks
        SET AnalysisVersion = $version
        WHERE AnalysisVersion = 0
          AND AnalysisState = $ready
          AND IntegratedLufs IS NOT NULL
          AND TruePeakDbtp IS NOT NULL
          AND DurationMs IS NOT NULL;
        """;
        legacy.Parameters.AddWithValue("$version", CurrentAnalysisVersion);
        legacy.Parameters.AddWithValue("$ready", (int)AnalysisState.Ready);
        await legacy.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the file's size and write time before opening the connection. The single statement
    /// runs without an explicit transaction, so it commits on its own.
    /// </summary>
    public async Task UpsertAsync(TrackMetadata track)
    {
        var info = GetFreshFileInfo(track.FilePath);

        await using var connection = await OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        ConfigureUpsertCommand(command, track, info);
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Every upsert already commits; this only moves the WAL contents into the database file.
    /// </summary>
    public async Task FlushAsync()
    {
        // PASSIVE copies whatever WAL frames it can without waiting for other readers or writers,
        // so the call does not block on them.
        await using var connection = await OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Returns one entry per stored path, looked up without regard to case; if two rows differ only
    /// in case, the one read later replaces the other.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, TrackFileState>> GetFileStatesAsync(CancellationToken cancellationToken = default)
    {
        // Keys ignore case, matching the way excluded folders are compared.
        var result = new Dictionary<string, TrackFileState>(StringComparer.OrdinalIgnoreCase);
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var command = connection.CreateCommand();
        command.CommandText = """
        SELECT FilePath, FileSize, LastWriteUtcTicks, LastWriteUtc, AnalysisState,
               IntegratedLufs, TruePeakDbtp, DurationMs, AnalysisVersion, InventoryVersion
        FROM Tracks;
        """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var path = reader.GetString(0);
            var size = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
            var ticks = reader.IsDBNull(2) ? 0L : reader.GetInt64(2);

            // Rows written before LastWriteUtcTicks existed hold 0 there, so the ticks come from
            // the ISO text in LastWriteUtc instead. If that text is missing or does not parse, the
            // ticks stay 0.
            if (ticks <= 0 && !reader.IsDBNull(3) && DateTimeOffset.TryParse(reader.GetString(3), out var writtenAt))
                ticks = writtenAt.UtcDateTime.Ticks;

            var state = (AnalysisState)(reader.IsDBNull(4) ? 0 : reader.GetInt32(4));
            var hasLufs = !reader.IsDBNull(5);
            var hasPeak = !reader.IsDBNull(6);
            // A duration of 0 counts as missing, unlike LUFS and peak, where any non-null value
            // counts.
            var hasDuration = !reader.IsDBNull(7) && reader.GetInt64(7) > 0;
            var analysisVersion = reader.IsDBNull(8) ? 0 : reader.GetInt32(8);
            var inventoryVersion = reader.IsDBNull(9) ? 0 : reader.GetInt32(9);
            // Example: state Ready, LUFS -14, peak -1, duration 200000 and AnalysisVersion 1 give
            // true. The same row with AnalysisVersion 0 or a NULL peak gives false.
            var analysisComplete = state == AnalysisState.Ready && hasLufs && hasPeak && hasDuration && analysisVersion >= CurrentAnalysisVersion;
            var inventoryComplete = inventoryVersion >= CurrentInventoryVersion;
            result[path] = new TrackFileState(size, ticks, state, analysisComplete, inventoryComplete);
        }

        return result;
    }
    /// <summary>
    /// Writes all tracks in one transaction. If a command fails or cancellation is requested, the
    /// transaction is disposed without a commit, so none of the batch is kept. An empty collection
    /// returns before any connection is opened.
    /// </summary>
    public async Task UpsertBatchAsync(IReadOnlyCollection<TrackMetadata> tracks, CancellationToken cancellationToken = default)
    {
        if (tracks.Count == 0) return;
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        foreach (var track in tracks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var info = GetFreshFileInfo(track.FilePath);
            using var command = connection.CreateCommand();
            // BeginTransactionAsync returns a DbTransaction, and SqliteCommand.Transaction needs
            // the SQLite type.
            command.Transaction = (SqliteTransaction)transaction;
            ConfigureUpsertCommand(command, track, info);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads every track ordered by artist and then title. The reader indexes below depend on the
    /// exact column order of this SELECT, so both must change together.
    /// </summary>
    public async Task<IReadOnlyList<TrackMetadata>> GetAllAsync()
    {
        var result = new List<TrackMetadata>();
        await using var connection = await OpenConnectionAsync(CancellationToken.None).ConfigureAwait(false);
        await using var readCommand = connection.CreateCommand();
        readCommand.CommandText = """
        SELECT Id,FilePath,Title,Artist,Album,Bpm,MusicalKey,IntegratedLufs,TruePeakDbtp,
               Isrc,Genre,DurationMs,CoverPath,Energy,VocalShare,StartType,EndType,
               AnalysisState,Fingerprint,AnalyzedAt,Error,Version,Composer,Lyricist,
               Arranger,Publisher,WorkNumber
        FROM Tracks
        ORDER BY Artist,Title;
        """;
        await using var reader = await readCommand.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Guid.Parse throws if a stored Id is malformed. The start type, end type and analysis
            // state are read without null checks because those columns are NOT NULL. Null Energy
            // and VocalShare become 0, and an AnalyzedAt that is NULL or does not parse becomes
            // null.
            result.Add(new TrackMetadata(
                Guid.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                GetString(reader, 4), GetDouble(reader, 5), GetString(reader, 6), GetDouble(reader, 7),
                GetDouble(reader, 8), GetString(reader, 9), GetString(reader, 10),
                GetDouble(reader, 11) is { } d ? TimeSpan.FromMilliseconds(d) : null,
                GetString(reader, 12), GetDouble(reader, 13) ?? 0, GetDouble(reader, 14) ?? 0,
                (TrackStartType)reader.GetInt32(15), (TrackEndType)reader.GetInt32(16),
                (AnalysisState)reader.GetInt32(17), GetString(reader, 18),
                DateTimeOffset.TryParse(GetString(reader, 19), out var analyzed) ? analyzed : null,
                GetString(reader, 20), GetString(reader, 21), GetString(reader, 22),
                GetString(reader, 23), GetString(reader, 24), GetString(reader, 25), GetString(reader, 26)));
        }
        return result;
    }


    /// <summary>
    /// Stored paths are normalized again on the way out, and any entry that no longer normalizes is
    /// skipped instead of being returned.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetExcludedFoldersAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<string>();
        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT FolderPath FROM ExcludedFolders ORDER BY FolderPath;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var normalized = TryNormalizeDirectory(reader.GetString(0));
            if (normalized is not null) result.Add(normalized);
        }
        return result;
    }

    public async Task RemoveFolderExclusionAsync(string folder, CancellationToken cancellationToken = default)
    {
        // Uses the same normalization that DeleteFolderAsync applies when it stores the folder, so
        // the same input finds the same row. Blank or invalid input returns without doing
        // anything.
        var normalizedFolder = TryNormalizeDirectory(folder);
        if (normalizedFolder is null) return;

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM ExcludedFolders WHERE FolderPath = $folder COLLATE NOCASE;";
        command.Parameters.AddWithValue("$folder", normalizedFolder);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Matching runs in C# through IsFileInFolder over every row, not in SQL, so it follows the
    /// same path rules as the rest of this class. Returns the number of track rows deleted, or 0
    /// when the folder does not normalize.
    /// </summary>
    public async Task<int> DeleteFolderAsync(string folder, CancellationToken cancellationToken = default)
    {
        var normalizedFolder = TryNormalizeDirectory(folder);
        if (normalizedFolder is null) return 0;

        await using var connection = await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        var idsToDelete = new List<string>();

        // The scan runs in its own block so its reader is closed before the write transaction
        // begins.
        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.CommandText = "SELECT Id, FilePath FROM Tracks;";
            await using var reader = await selectCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                if (IsFileInFolder(reader.GetString(1), normalizedFolder))
                    idsToDelete.Add(reader.GetString(0));
        }

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        using (var excludeCommand = connection.CreateCommand())
        {
            excludeCommand.Transaction = (SqliteTransaction)transaction;
            // Excluding an already excluded folder only refreshes its timestamp.
            excludeCommand.CommandText = """
            INSERT INTO ExcludedFolders(FolderPath, ExcludedAtUtc)
            VALUES($folder, $excludedAt)
            ON CONFLICT(FolderPath) DO UPDATE SET ExcludedAtUtc = excluded.ExcludedAtUtc;
            """;
            excludeCommand.Parameters.AddWithValue("$folder", normalizedFolder);
            excludeCommand.Parameters.AddWithValue("$excludedAt", DateTimeOffset.UtcNow.ToString("O"));
            await excludeCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        var deleted = 0;
        foreach (var id in idsToDelete)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var command = connection.CreateCommand();
            command.Transaction = (SqliteTransaction)transaction;
            command.CommandText = "DELETE FROM Tracks WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", id);
            // Adds the affected row count, which is 0 if the row is already gone.
            deleted += await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        // This runs after the commit, so if a matching row is found the exclusion and the
        // deletions are already stored when the exception is thrown.
        using (var verifyCommand = connection.CreateCommand())
        {
            verifyCommand.CommandText = "SELECT FilePath FROM Tracks;";
            await using var reader = await verifyCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                if (IsFileInFolder(reader.GetString(0), normalizedFolder))
                    throw new InvalidOperationException("Der Ordner wurde als ausgeschlossen gespeichert, aber mindestens ein Titel blieb in der Bibliotheksdatenbank.");
        }

        return deleted;
    }

    /// <summary>
    /// Returns the absolute path without trailing separators, so "C:\Music\" and "C:\Music" become
    /// the same key. Blank input, or a path that GetFullPath rejects, returns null.
    /// </summary>
    internal static string? TryNormalizeDirectory(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try { return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return null; }
    }

    /// <summary>
    /// Matches a file that sits directly in the folder or in any folder below it. The separator is
    /// appended before StartsWith, so with "C:\Music", "C:\Music\A\x.mp3" matches and
    /// "C:\Music2\x.mp3" does not. An invalid path returns false.
    /// </summary>
    internal static bool IsFileInFolder(string filePath, string normalizedFolder)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (string.IsNullOrWhiteSpace(directory)) return false;
            directory = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return directory.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase)
                || directory.StartsWith(normalizedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    /// <summary>
    /// busy_timeout applies per connection, so every new connection sets it, which makes writes
    /// wait up to 15 seconds for a lock instead of failing at once. The caller owns the returned
    /// connection and must dispose it.
    /// </summary>
    private async Task<SqliteConnection> OpenConnectionAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA busy_timeout=15000;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    private static async Task EnsureColumnAsync(SqliteConnection connection, string columnName, string declaration)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tableInfo = connection.CreateCommand();
        tableInfo.CommandText = "PRAGMA table_info(Tracks);";
        await using (var reader = await tableInfo.ExecuteReaderAsync().ConfigureAwait(false))
        {
            while (await reader.ReadAsync().ConfigureAwait(false))
                columns.Add(reader.GetString(1));
        }

        if (columns.Contains(columnName)) return;

        var alter = connection.CreateCommand();
        alter.CommandText = $"ALTER TABLE Tracks ADD COLUMN [{columnName}] {declaration};";
        await alter.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Refresh drops any cached attributes. For a file that does not exist, Exists is false, which
    /// callers turn into size 0 and no write time.
    /// </summary>
    private static FileInfo GetFreshFileInfo(string filePath)
    {
        var info = new FileInfo(filePath);
        info.Refresh();
        return info;
    }

    /// <summary>
    /// On a FilePath conflict every column except Id is overwritten, so an existing row keeps its
    /// original Id. The version stamps come from the state: Ready sets both to current,
    /// InventoryOnly sets only the inventory stamp, and any other state sets both to 0.
    /// </summary>
    private static void ConfigureUpsertCommand(SqliteCommand command, TrackMetadata track, FileInfo info)
    {
        command.CommandText = """
        INSERT INTO Tracks(
          Id,FilePath,Title,Artist,Album,Bpm,MusicalKey,IntegratedLufs,TruePeakDbtp,Isrc,Genre,
          DurationMs,CoverPath,Energy,VocalShare,StartType,EndType,AnalysisState,Fingerprint,
          FileSize,LastWriteUtc,LastWriteUtcTicks,AnalysisVersion,InventoryVersion,AnalyzedAt,Error,
          Version,Composer,Lyricist,Arranger,Publisher,WorkNumber)
        VALUES(
          $id,$path,$title,$artist,$album,$bpm,$key,$lufs,$peak,$isrc,$genre,
          $duration,$cover,$energy,$vocal,$start,$end,$state,$fingerprint,
          $size,$write,$writeTicks,$analysisVersion,$inventoryVersion,$analyzed,$error,
          $version,$composer,$lyricist,$arranger,$publisher,$workNumber)
        ON CONFLICT(FilePath) DO UPDATE SET
          Title=$title,Artist=$artist,Album=$album,Bpm=$bpm,MusicalKey=$key,
          IntegratedLufs=$lufs,TruePeakDbtp=$peak,Isrc=$isrc,Genre=$genre,
          DurationMs=$duration,CoverPath=$cover,Energy=$energy,VocalShare=$vocal,
          StartType=$start,EndType=$end,AnalysisState=$state,Fingerprint=$fingerprint,
          FileSize=$size,LastWriteUtc=$write,LastWriteUtcTicks=$writeTicks,
          AnalysisVersion=$analysisVersion,InventoryVersion=$inventoryVersion,
          AnalyzedAt=$analyzed,Error=$error,
          Version=$version,Composer=$composer,Lyricist=$lyricist,Arranger=$arranger,
          Publisher=$publisher,WorkNumber=$workNumber;
        """;
        command.Parameters.AddWithValue("$id", track.Id.ToString());
        command.Parameters.AddWithValue("$path", track.FilePath);
        command.Parameters.AddWithValue("$title", track.Title);
        command.Parameters.AddWithValue("$artist", track.Artist);
        Add(command, "$album", track.Album); Add(command, "$bpm", track.Bpm); Add(command, "$key", track.MusicalKey);
        Add(command, "$lufs", track.IntegratedLufs); Add(command, "$peak", track.TruePeakDbtp);
        Add(command, "$isrc", track.Isrc); Add(command, "$genre", track.Genre);
        Add(command, "$duration", track.Duration?.TotalMilliseconds);
        Add(command, "$cover", track.CoverPath);
        command.Parameters.AddWithValue("$energy", track.Energy); command.Parameters.AddWithValue("$vocal", track.VocalShare);
        command.Parameters.AddWithValue("$start", (int)track.StartType); command.Parameters.AddWithValue("$end", (int)track.EndType);
        command.Parameters.AddWithValue("$state", (int)track.AnalysisState);
        Add(command, "$fingerprint", track.Fingerprint);
        // A missing file gives size 0, a NULL write time and 0 ticks, which differ from the values
        // of any existing file.
        command.Parameters.AddWithValue("$size", info.Exists ? info.Length : 0L);
        Add(command, "$write", info.Exists ? info.LastWriteTimeUtc.ToString("O") : null);
        command.Parameters.AddWithValue("$writeTicks", info.Exists ? info.LastWriteTimeUtc.Ticks : 0L);
        command.Parameters.AddWithValue("$analysisVersion", track.AnalysisState == AnalysisState.Ready ? CurrentAnalysisVersion : 0);
        command.Parameters.AddWithValue("$inventoryVersion", track.AnalysisState is AnalysisState.Ready or AnalysisState.InventoryOnly ? CurrentInventoryVersion : 0);
        Add(command, "$analyzed", track.AnalyzedAt?.ToString("O"));
        Add(command, "$error", track.Error);
        Add(command, "$version", track.Version);
        Add(command, "$composer", track.Composer);
        Add(command, "$lyricist", track.Lyricist);
        Add(command, "$arranger", track.Arranger);
        Add(command, "$publisher", track.Publisher);
        Add(command, "$workNumber", track.WorkNumber);
    }

    /// <summary>
    /// A null parameter value must be sent as DBNull.Value to bind SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value) => command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    private static string? GetString(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetString(index);
    private static double? GetDouble(SqliteDataReader reader, int index) => reader.IsDBNull(index) ? null : reader.GetDouble(index);
}
