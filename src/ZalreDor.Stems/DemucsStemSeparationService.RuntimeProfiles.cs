/*
 * Defines the fixed Torch runtime profiles this Demucs service manages and how one is chosen and
 * checked. Five static profiles cover CUDA, DirectML and CPU setups, and ManagedRuntimeProfiles
 * lists them together. GetCpuCompatibilityProfile picks one of the two CPU profiles from a
 * detected-hardware flag. IsRuntimeReadyForProfile reads the PythonRuntime readiness flag that
 * matches the profile's kind.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Stems;

public sealed partial class DemucsStemSeparationService : IStemSeparationService
{
    private sealed partial record RuntimeProfile
    {
    }

    private sealed record DetectedGpuHardware(
        string Description,
        bool NvidiaDetected,
        bool NvidiaModern,
        bool NvidiaCudaSupported,
        bool RequiresLegacyCpuRuntime,
        bool AmdDetected,
        bool IntelDetected);

    private sealed record PackageDirectoryValidation(int ValidFiles, long ValidBytes, IReadOnlyList<string> InvalidFiles);
    /// <summary>
    /// Output defaults to an empty string and ExitCode to null when a caller sets only Success and
    /// Error.
    /// </summary>
    private sealed record ProcessResult(bool Success, string Error, string Output = "", int? ExitCode = null);

    private const string CpuWheelIndexUrl = "https://download.pytorch.org/whl/cpu";

    /// <summary>RTX 50 / Blackwell needs CUDA 12.8 wheels.</summary>
    private static readonly RuntimeProfile ModernRuntimeProfile = new(
        "CUDA-Modern", "CUDA-Neu (RTX 50)", "2.7.1", "2.7.1", "https://download.pytorch.org/whl/cu128", "CUDA 12.8");
    private static readonly RuntimeProfile LegacyRuntimeProfile = new(
        "CUDA-Legacy", "CUDA-Klassisch", "2.5.1", "2.5.1", "https://download.pytorch.org/whl/cu118", "CUDA 11.8");
    /// <summary>torch-directml runs on the CPU build of Torch 2.4.1.</summary>
    private static readonly RuntimeProfile AmdDirectMlRuntimeProfile = new(
        "AMD-DirectML", "AMD DirectML", "2.4.1", "2.4.1", CpuWheelIndexUrl, "DirectML", UsesDirectMl: true);
    /// <summary>
    /// This profile shares the CPU wheel index with the DirectML and legacy CPU profiles.
    /// </summary>
    private static readonly RuntimeProfile CpuRuntimeProfile = new(
        "CPU", "CPU-Kompatibilität", "2.5.1", "2.5.1", CpuWheelIndexUrl, "CPU", UsesCpu: true);
    /// <summary>Processors without AVX2 get the older Torch 2.0 build.</summary>
    private static readonly RuntimeProfile LegacyCpuRuntimeProfile = new(
        "CPU-Legacy", "CPU-Kompatibilität (ältere Prozessoren)", "2.0.1", "2.0.2", CpuWheelIndexUrl, "CPU", UsesCpu: true);

    /// <summary>
    /// A new list is built on each access, in the order modern CUDA, legacy CUDA, DirectML, CPU,
    /// legacy CPU.
    /// </summary>
    private static IReadOnlyList<RuntimeProfile> ManagedRuntimeProfiles =>
        [ModernRuntimeProfile, LegacyRuntimeProfile, AmdDirectMlRuntimeProfile, CpuRuntimeProfile, LegacyCpuRuntimeProfile];

    /// <summary>
    /// For example, hardware with RequiresLegacyCpuRuntime true gets the Torch 2.0.1 profile, and
    /// otherwise the 2.5.1 one.
    /// </summary>
    private static RuntimeProfile GetCpuCompatibilityProfile(DetectedGpuHardware hardware)
        => hardware.RequiresLegacyCpuRuntime ? LegacyCpuRuntimeProfile : CpuRuntimeProfile;

    /// <summary>
    /// UsesCpu is tested first, so it decides for a profile that sets both flags; the CUDA profiles
    /// set neither and fall through to CudaReady.
    /// </summary>
    private static bool IsRuntimeReadyForProfile(PythonRuntime runtime, RuntimeProfile profile)
        => profile.UsesCpu ? runtime.ImportsAvailable
            : profile.UsesDirectMl ? runtime.DirectMlReady
            : runtime.CudaReady;
}
