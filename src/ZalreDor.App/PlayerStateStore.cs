/*
 * Saves and loads a player state snapshot as indented JSON in a "Config" subfolder of the given
 * work folder. Saving writes a ".tmp" sibling first and then moves it over the target. Loading
 * returns null when the file is absent or reading fails.
 */
using System.IO;
using System.Text.Json;

namespace ZalreDor.App;

internal sealed class PlayerStateStore
{
    private const string FileName = "ZalreDor.playerstate.json";
    /// <summary>
    /// Property names match case-insensitively when read.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public async Task SaveAsync(string workFolder, PlayerStateSnapshot state, CancellationToken cancellationToken = default)
    {
        var configFolder = Path.Combine(workFolder, "Config");
        Directory.CreateDirectory(configFolder);
        var path = Path.Combine(configFolder, FileName);
        var temporaryPath = path + ".tmp";
        var json = JsonSerializer.Serialize(state, _jsonOptions);
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
        // The finished temporary file replaces the old state with a single move, so an interrupted
        // write leaves only the ".tmp" file incomplete.
        File.Move(temporaryPath, path, overwrite: true);
    }

    public async Task<PlayerStateSnapshot?> LoadAsync(string workFolder, CancellationToken cancellationToken = default)
    {
        try
        {
            var path = Path.Combine(workFolder, "Config", FileName);
            if (!File.Exists(path))
            {
                return null;
            }

            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            return JsonSerializer.Deserialize<PlayerStateSnapshot>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }
}
