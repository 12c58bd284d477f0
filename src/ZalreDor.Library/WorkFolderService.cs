/*
 * Keeps the library's root work folder, restores it from a JSON settings file under local
 * application data, and derives the database, cache, stem and model paths from it. LoadAsync reads
 * the saved folder. It keeps the common application data default when the file is missing,
 * unreadable or holds a blank folder, then creates the subfolder tree. SetWorkFolderAsync builds
 * the tree in the new folder before saving it.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalreDor.Library;

public sealed class WorkFolderService
{
    public string WorkFolder { get; private set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DJ-Play 4.0");
    /// <summary>
    /// The settings file lives outside the work folder, so changing the work folder never moves it.
    /// </summary>
    private readonly string _settingsPath;

    public WorkFolderService()
    {
        var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DJ-Play 4.0", "Config");
        Directory.CreateDirectory(configDir);
        _settingsPath = Path.Combine(configDir, "ZalreDor.settings.json");
    }

    public async Task LoadAsync()
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                var json = await File.ReadAllTextAsync(_settingsPath).ConfigureAwait(false);
                var settings = JsonSerializer.Deserialize<Settings>(json);
                // A null or whitespace-only saved folder leaves the current value in place.
                if (!string.IsNullOrWhiteSpace(settings?.WorkFolder)) WorkFolder = settings.WorkFolder!;
            }
        }
        catch { }

        // This runs even when loading failed, so the default tree is created; a creation failure
        // here escapes LoadAsync.
        EnsureFolders();
    }

    public async Task SetWorkFolderAsync(string path)
    {
        var previous = WorkFolder;
        // A relative path is resolved against the process's current directory before use.
        WorkFolder = Path.GetFullPath(path);
        // Folders are created before the setting is saved, so a path that cannot be created throws,
        // keeps the previous work folder and is never persisted.
        try { EnsureFolders(); }
        catch { WorkFolder = previous; throw; }
        var json = JsonSerializer.Serialize(new Settings(WorkFolder), new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(_settingsPath, json).ConfigureAwait(false);
    }

    public string DatabasePath => Path.Combine(WorkFolder, "Database", "ZalreDorLibrary.db");
    public string CoversPath => Path.Combine(WorkFolder, "Cache", "Covers");
    public string AnalysisPath => Path.Combine(WorkFolder, "Cache", "Analysis");
    public string StemsPath => Path.Combine(WorkFolder, "ProcessedAudio", "Stems");
    public string DemucsModelsPath => Path.Combine(WorkFolder, "Models", "Demucs");
    public string OnnxModelsPath => Path.Combine(WorkFolder, "Models", "HTDemucs6s");
    /// <summary>
    /// The runtime paths sit under the application directory, not the work folder.
    /// </summary>
    public string StemRuntimeRootPath => Path.Combine(AppContext.BaseDirectory, "StemRuntime");
    public string CudaModernRuntimePath => Path.Combine(StemRuntimeRootPath, "CUDA-Modern");
    public string CudaLegacyRuntimePath => Path.Combine(StemRuntimeRootPath, "CUDA-Legacy");

    private void EnsureFolders()
    {
        string[] folders = { "Database", "Cache/Covers", "Cache/Analysis", "Cache/Waveforms", "Cache/PreviewClips",
            "ProcessedAudio/Stems", "Models/Demucs", "Models/HTDemucs6s",
            "Sessions/Recordings", "Sessions/PlayHistory", "Sessions/Recovery", "Logs", "Config" };
        // Directory.CreateDirectory also makes missing parents and accepts folders that already
        // exist.
        foreach (var folder in folders) Directory.CreateDirectory(Path.Combine(WorkFolder, folder.Replace('/', Path.DirectorySeparatorChar)));
    }

    private sealed record Settings(string WorkFolder);
}
