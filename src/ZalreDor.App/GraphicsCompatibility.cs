using System.Windows.Media;
using Microsoft.Win32;

namespace ZalreDor.App;

/// <summary>
/// LowPowerMode reduces waveform and disc frame rates; IntelIntegratedOnly means every display
/// adapter found is an Intel GPU.
/// </summary>
internal sealed record GraphicsCompatibilityProfile(bool LowPowerMode, bool IntelIntegratedOnly, string Description)
{
    public static GraphicsCompatibilityProfile Default { get; } = new(false, false, "Standard-Grafikmodus");
}

/// <summary>
/// Reads the display adapters from the Windows device registry and WPF's render tier. Only Intel
/// adapters, or no hardware rendering at all, select the low-power mode.
/// </summary>
internal static class GraphicsCompatibilityDetector
{
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Call on the UI thread: the render tier is read there, the registry on the thread pool.
    /// </summary>
    public static Task<GraphicsCompatibilityProfile> DetectAsync(CancellationToken cancellationToken)
    {
        // Tier 0 means WPF renders without hardware acceleration.
        var renderTier = RenderCapability.Tier >> 16;
        return Task.Run(() =>
        {
            var adapters = ReadDisplayAdapters(cancellationToken)
                .Where(name => !name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var intelOnly = adapters.Count > 0 && adapters.All(name => name.Contains("Intel", StringComparison.OrdinalIgnoreCase));
            var description = $"Grafik: {(adapters.Count == 0 ? "unbekannt" : string.Join(", ", adapters))} · WPF-Render-Tier {renderTier}";
            return new GraphicsCompatibilityProfile(intelOnly || renderTier == 0, intelOnly, description);
        }, cancellationToken);
    }

    private static List<string> ReadDisplayAdapters(CancellationToken cancellationToken)
    {
        var names = new List<string>();
        using var classKey = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
        if (classKey is null)
        {
            return names;
        }

        foreach (var subKeyName in classKey.GetSubKeyNames())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var adapterKey = classKey.OpenSubKey(subKeyName);
                if (adapterKey?.GetValue("DriverDesc") is string name && !string.IsNullOrWhiteSpace(name))
                {
                    names.Add(name.Trim());
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // Subkeys such as "Properties" are not readable for normal users.
            }
        }

        return names;
    }
}
