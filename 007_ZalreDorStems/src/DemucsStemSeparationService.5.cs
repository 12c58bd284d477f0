using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using Microsoft.Win32;

namespace ZalreDor.Stems;

public sealed partial class DemucsStemSeparationService : IStemSeparationService
{
    /// <summary>
    /// Returns at most one runtime, the highest-scoring fit, for either the CPU or the GPU path. On
    /// failure it throws with a German message and, for the GPU path only, remembers that message
    /// for 30 seconds.
    /// </summary>
    private async Task<IReadOnlyList<PythonRuntime>> ResolveRuntimeCandidatesAsync(
        bool requireCpu,
        CancellationToken cancellationToken)
    {
        var cachedRuntimes = requireCpu
            ? _cachedCpuRuntimes
            : _cachedCudaRuntimes;
        // Fast path without the gate; a non-empty cache is final and is never re-probed.
        if (cachedRuntimes is { Count: > 0 })
        {
            return cachedRuntimes;
        }

        // Repeated GPU requests within 30 seconds of a failed probe rethrow the stored message
        // instead of probing again. CPU requests always probe.
        if (!requireCpu &&
            _lastFailedProbeMessage is not null &&
            DateTime.UtcNow - _lastFailedProbeUtc < TimeSpan.FromSeconds(30))
        {
            throw new InvalidOperationException(_lastFailedProbeMessage);
        }

        await _runtimeProbeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cachedRuntimes = requireCpu
                ? _cachedCpuRuntimes
                : _cachedCudaRuntimes;
            // Re-check under the gate so that a caller who waited behind a successful probe reuses
            // its result.
            if (cachedRuntimes is { Count: > 0 })
            {
                return cachedRuntimes;
            }

            var candidates =
                await EnumeratePythonCandidatesAsync(cancellationToken)
                    .ConfigureAwait(false);
            var hardware =
                await DetectGpuHardwareAsync(cancellationToken).ConfigureAwait(false);
            var probes = new List<PythonProbeResult>();
            PythonRuntime? best = null;
            // At most 24 candidates are probed, one after another, so slow interpreters cannot
            // stretch the probe indefinitely.
            foreach (var candidate in candidates.Take(24))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var probe = await ProbePythonRuntimeAsync(
                    candidate,
                    cancellationToken,
                    requireCpu || IsCpuRuntimeCandidate(candidate)).ConfigureAwait(false);
                probes.Add(probe);
                var runtime = probe.Runtime;
                if (runtime is null)
                {
                    continue;
                }

                // On the GPU path, CUDA readiness counts only when a CUDA-capable NVIDIA card was
                // detected. Otherwise DirectML counts, and only on AMD hardware. An Intel-only
                // machine never fits here.
                var fitsEnvironment = requireCpu
                    ? runtime.ImportsAvailable
                    : hardware.NvidiaDetected && hardware.NvidiaCudaSupported
                        ? runtime.CudaReady
                        : hardware.AmdDetected && runtime.DirectMlReady;
                if (fitsEnvironment &&
                    (best is null || runtime.Score > best.Score))
                {
                    // A non-CUDA GPU fit can only come from DirectML, so its device is forced to
                    // "directml".
                    best = runtime with
                    {
                        Device = requireCpu
                            ? "cpu"
                            : runtime.CudaReady
                                ? runtime.Device
                                : "directml"
                    };
                }
            }

            // A managed runtime is provisioned only when nothing fits and the matching
            // auto-install option is on. The CPU path also needs FallBackToCpu. Old NVIDIA cards
            // without CUDA support fall through to AMD or to no profile.
            RuntimeProfile? requiredProfile = best is not null
                ? null
                : requireCpu
                    ? _options.FallBackToCpu && _options.AutoInstallCpuRuntime
                        ? GetCpuCompatibilityProfile(hardware)
                        : null
                    : _options.AutoInstallCudaRuntime
                        ? hardware.NvidiaDetected && hardware.NvidiaCudaSupported
                            ? hardware.NvidiaModern
                                ? ModernRuntimeProfile
                                : LegacyRuntimeProfile
                            : hardware.AmdDetected
                                ? AmdDirectMlRuntimeProfile
                                : null
                        : null;
            if (requiredProfile is not null)
            {
                var provisioned =
                    await TryProvisionManagedRuntimeAsync(
                        hardware.Description,
                        requiredProfile,
                        cancellationToken).ConfigureAwait(false);
                probes.Add(provisioned);
                var provisionedRuntime = provisioned.Runtime;
                // A provisioned runtime is still rejected unless it meets the profile it was
                // installed for.
                if (provisionedRuntime is not null &&
                    IsRuntimeReadyForProfile(
                        provisionedRuntime,
                        requiredProfile))
                {
                    best = provisionedRuntime with
                    {
                        Device = requiredProfile.UsesCpu
                            ? "cpu"
                            : provisionedRuntime.CudaReady
                                ? provisionedRuntime.Device
                                : "directml"
                    };
                }
            }

            var runtimes = best is null ? [] : new[] { best };
            AppendProbeLog(probes, runtimes.FirstOrDefault(), requireCpu);
            if (runtimes.Length > 0)
            {
                if (requireCpu)
                {
                    _cachedCpuRuntimes = runtimes;
                }
                else
                {
                    _cachedCudaRuntimes = runtimes;
                }

                LastRuntimeDescription = runtimes[0].Description;
                // Success clears the stored failure, so the 30-second rethrow stops at once.
                _lastFailedProbeMessage = null;
                return runtimes;
            }

            var environment = hardware;
            var hardwareDescription = hardware.Description;
            var diagnostics = probes
                .Where(probe => !string.IsNullOrWhiteSpace(probe.Error))
                .Select(probe => $"{probe.Candidate.DisplayName}: {TrimDiagnostic(probe.Error)}")
                .Take(8)
                .ToArray();
            // Compute capability 12 or higher, or a matching name in the hardware text, selects
            // the CUDA 12.8 hint.
            var hasBlackwell = probes.Any(probe =>
                probe.Runtime?.CapabilityMajor >= 12) ||
                hardwareDescription.Contains("RTX 50", StringComparison.OrdinalIgnoreCase) ||
                hardwareDescription.Contains(
                    "Blackwell",
                    StringComparison.OrdinalIgnoreCase);
            var blackwellHint = hasBlackwell
                ? " Für RTX-50-/Blackwell-Grafikkarten wird eine PyTorch-Version mit CUDA 12.8 oder neuer benötigt."
                : environment.NvidiaDetected && !environment.NvidiaCudaSupported
                    ? " Die erkannte alte NVIDIA-GPU wird nicht als CUDA-Rechenkarte verwendet; DJ-Play richtet den CPU-Kompatibilitätsmodus ein."
                    : environment.AmdDetected
                        ? " Für ATI/AMD wird eine private PyTorch-DirectML-Laufzeit eingerichtet."
                        : environment.IntelDetected
                            ? " Für Intel-Grafik verwendet DJ-Play die private CPU-Kompatibilitätslaufzeit."
                            : " DJ-Play prüft NVIDIA/AMD und verwendet ohne passende Rechen-GPU den CPU-Fallback.";
            var diagText = diagnostics.Length == 0
                ? "Keine Python-Installation mit Torch, Torchaudio, Demucs und SoundFile wurde gefunden."
                : string.Join(" | ", diagnostics);
            var message = requireCpu
                ? $"Keine verwendbare CPU-Demucs-Laufzeit wurde gefunden. {diagText}"
                : $"Keine zur installierten Grafikkarte passende GPU-Demucs-Laufzeit wurde gefunden.{blackwellHint} Erkannte Hardware: {hardwareDescription}. {diagText}";
            _lastFailedProbeUtc = DateTime.UtcNow;
            _lastFailedProbeMessage = message;
            throw new InvalidOperationException(message);
        }
        finally
        {
            // Released on every path, including the throw, so later callers can take the gate.
            _runtimeProbeGate.Release();
        }
    }
}
