using System.Text.Json;

namespace ZalreDor.Recording;

/// <summary>
/// Shared serializer options: Compact for journal payloads, Pretty for files people read.
/// </summary>
public static class JsonOptions
{
    public static JsonSerializerOptions Compact { get; } = new();

    public static JsonSerializerOptions Pretty { get; } = new() { WriteIndented = true };
}
