/*
 * Nested records that describe how Python is located and launched, what probing one launcher
 * found, and which Torch install profile applies, plus a helper listing where python.exe may sit
 * under a root folder. A PythonRuntime's computed properties turn its probe data into GPU
 * readiness, a GPU generation label and a one-line description.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Stems;

public sealed partial class DemucsStemSeparationService : IStemSeparationService
{
    private sealed partial record RuntimeProfile(
        string DirectoryName,
        string DisplayName,
        string TorchVersion,
        string TorchaudioVersion,
        string IndexUrl,
        string CudaLabel,
        bool UsesDirectMl = false,
        bool UsesCpu = false);

    /// <summary>
    /// Key joins the executable and its space-joined arguments, so "py" with ["-3", "-u"] gives
    /// "py|-3 -u", and no arguments gives "py|".
    /// </summary>
    private sealed record PythonCandidate(string Executable, IReadOnlyList<string> PrefixArguments, string DisplayName)
    {
        public string Key => Executable + "|" + string.Join(" ", PrefixArguments);
    }

    private sealed record PythonProbeResult(PythonCandidate Candidate, PythonRuntime? Runtime, string Error);

    private sealed record PythonRuntime(
        PythonCandidate Candidate,
        string Device,
        bool ImportsAvailable,
        bool CudaAvailable,
        bool CudaSmokePassed,
        string DeviceName,
        int CapabilityMajor,
        int CapabilityMinor,
        long TotalVideoMemoryBytes,
        long FreeVideoMemoryBytes,
        string TorchVersion,
        string TorchCudaVersion,
        IReadOnlyList<string> ArchitectureList,
        string ResolvedPythonPath,
        bool CudaReady,
        bool DirectMlReady,
        string DirectMlDeviceName,
        string DirectMlError,
        int Score)
    {
        public bool GpuReady => CudaReady || DirectMlReady;

        /// <summary>
        /// Arms are tried in order, so SM 8.9 matches Ada before the plain 8 arm, 8.6 gives Ampere,
        /// and 7.0 (minor below 5) falls through to "NVIDIA CUDA".
        /// </summary>
        public string Generation => CapabilityMajor switch
        {
            6 => "Pascal / GTX 10",
            7 when CapabilityMinor >= 5 => "Turing / RTX 20",
            8 when CapabilityMinor >= 9 => "Ada / RTX 40",
            8 => "Ampere / RTX 30",
            >= 9 and < 12 => "Hopper oder neuer",
            >= 12 => "Blackwell / RTX 50",
            _ => "NVIDIA CUDA"
        };

        /// <summary>
        /// Bytes become GiB with at most one decimal, so 8589934592 gives " · VRAM 8 GB"; zero or
        /// negative totals give an empty string.
        /// </summary>
        public string VideoMemoryDescription => TotalVideoMemoryBytes > 0
            ? $" · VRAM {TotalVideoMemoryBytes / 1024d / 1024d / 1024d:0.#} GB"
            : string.Empty;

        /// <summary>
        /// CUDA is checked first, so when both CUDA and DirectML are ready the CUDA text is used.
        /// </summary>
        public string Description => CudaReady
            ? $"CUDA/GPU {DeviceName} · {Generation} · SM {CapabilityMajor}.{CapabilityMinor}{VideoMemoryDescription} · Torch {TorchVersion} / CUDA {TorchCudaVersion} · Python {ResolvedPythonPath}"
            : DirectMlReady
                ? $"DirectML/GPU {DirectMlDeviceName} · Torch {TorchVersion} · Python {ResolvedPythonPath}"
                : $"CPU · Torch {TorchVersion} · Python {ResolvedPythonPath}";
    }

    internal static IEnumerable<string> EnumeratePythonExecutables(string root)
    {
        // Paths are yielded lazily, root\python.exe before root\Scripts\python.exe, without
        // checking that either exists.
        yield return Path.Combine(root, "python.exe");
        yield return Path.Combine(root, "Scripts", "python.exe");
    }
}
