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

    /// <summary>
    /// Valid files and bytes are totals for the folder; InvalidFiles lists each file that failed
    /// the check.
    /// </summary>
    private sealed record PackageDirectoryValidation(int ValidFiles, long ValidBytes, IReadOnlyList<string> InvalidFiles);
    /// <summary>
    /// Output defaults to empty and ExitCode to null, so a failure can be reported with only an
    /// error message, for example when no exit code was obtained.
    /// </summary>
    private sealed record ProcessResult(bool Success, string Error, string Output = "", int? ExitCode = null);
}
