/*
 * Probes a stem cache service's acceleration status with every folder in a temporary root, which
 * each test deletes in finally. With the system python the CPU fallback is ready and no GPU path
 * is either detected or ready. With a failing managed CPU interpreter and a configured interpreter
 * that cannot start, the CPU fallback is not ready and both failures are reported in the
 * description.
 */
using ZalreDor.Stems;

namespace ZalreDor.Tests.Stems;

public sealed class DemucsRuntimeProbeTests
{
    [Fact]
    public async Task ProbeAccelerationAsync_ReportsTheCpuRuntimeAndNoGpu()
    {
        string root = TestAudio.NewFolder();
        try
        {
            await using var cache = new StemCacheService(StemTestSetup.CreateOptions(root));

            StemAccelerationStatus status = await cache.ProbeAccelerationAsync();

            // The description doubles as the failure message, so a failing run shows why the CPU
            // fallback was not ready.
            Assert.True(status.CpuFallbackReady, status.Description);
            Assert.False(status.CudaLegacyReady || status.CudaModernReady || status.AmdDirectMlReady);
            // Every GPU path is checked as neither ready nor even detected.
            Assert.False(status.CudaLegacyDetected || status.CudaModernDetected || status.AmdDirectMlDetected);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task ProbeAccelerationAsync_ReportsBrokenCandidatesAsErrors()
    {
        string root = TestAudio.NewFolder();
        try
        {
            // A managed CPU runtime whose interpreter starts but fails, and a configured one that
            // cannot start at all.
            string brokenPython = Path.Combine(root, "Runtime", "CPU", "python.exe");
            // The failing interpreter sits at Runtime/CPU/python.exe under the configured runtime
            // root.
            Directory.CreateDirectory(Path.GetDirectoryName(brokenPython)!);
            // The script writes "kaputt" to stderr and exits with code 3.
            File.WriteAllText(brokenPython, "#!/bin/sh\necho kaputt >&2\nexit 3\n");
            // Marks the script as executable; File.SetUnixFileMode throws on Windows, so this test
            // needs a Unix host.
            File.SetUnixFileMode(brokenPython, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string missingPython = Path.Combine(root, "missing-python");
            await using var cache = new StemCacheService(StemTestSetup.CreateOptions(root, missingPython));

            StemAccelerationStatus status = await cache.ProbeAccelerationAsync();

            Assert.False(status.CpuFallbackReady, status.Description);
            Assert.Contains("kaputt", status.Description);
            // The interpreter that cannot start is reported by its path.
            Assert.Contains(missingPython + " konnte nicht gestartet werden", status.Description);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
