/*
 * Settable options with defaults: the Python command, model and device, runtime install and CPU
 * fallback flags, a probe timeout, and runtime, model cache and stem cache directories.
 */
using System;
using System.IO;

namespace ZalreDor.Stems;

public sealed class DemucsOptions
{
    public string PythonExecutable { get; set; } = "py";
    public string Model { get; set; } = "htdemucs_6s";
    public string Device { get; set; } = "cuda";
    /// <summary>
    /// All three directory defaults are built under the machine-wide common application data
    /// folder, so every user account shares them.
    /// </summary>
    public string RuntimeRootDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "Runtime");

    public bool AutoInstallCudaRuntime { get; set; } = true;
    public bool AutoInstallCpuRuntime { get; set; } = true;
    /// <summary>
    /// Defaults to false because it has no initializer, unlike the two install flags above it.
    /// </summary>
    public bool FallBackToCpu { get; set; }
    public string ModelCacheDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "Models",
        "Demucs");

    public TimeSpan RuntimeProbeTimeout { get; set; } = TimeSpan.FromSeconds(45);
    public string CacheDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DJ-Play 4.0",
        "ProcessedAudio",
        "Stems");
}
