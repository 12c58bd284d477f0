/*
 * Finds a Python interpreter that can run Demucs, either on the CPU or on the graphics hardware it
 * detects, and caches the runtime it chooses. ResolveRuntimeCandidatesAsync collects candidates
 * from the private runtime folders and the configured interpreter. It reads adapter names from the
 * registry or nvidia-smi, runs a probe script in each candidate and parses the script's JSON line,
 * then keeps the highest-scoring runtime that fits the hardware. If nothing fits, it may provision
 * a managed runtime for a profile; otherwise it throws a German message with diagnostics. A
 * semaphore serialises probing, and the cached CPU and GPU lists plus the last GPU failure are
 * shared across calls.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.Intrinsics.X86;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using Microsoft.Win32;

namespace ZalreDor.Stems;

public sealed partial class DemucsStemSeparationService : IStemSeparationService
{
    private async Task<IReadOnlyList<PythonRuntime>> ResolveRuntimeCandidatesAsync(
        bool requireCpu,
        CancellationToken cancellationToken)
    {
        // Fast path that skips the gate; a cached list, when set, holds exactly one runtime.
        var cachedRuntimes = requireCpu
            ? _cachedCpuRuntimes
            : _cachedGpuRuntimes;
        if (cachedRuntimes is { Count: > 0 })
        {
            return cachedRuntimes;
        }

        // A GPU failure is rethrown for 30 seconds without probing again: a request 20 s after a
        // failure gets the same message, and one 31 s after probes anew. CPU requests are never
        // throttled this way.
        if (!requireCpu &&
            _lastFailedProbeMessage is not null &&
            DateTime.UtcNow - _lastFailedProbeUtc < TimeSpan.FromSeconds(30))
        {
            throw new InvalidOperationException(_lastFailedProbeMessage);
        }

        await _runtimeProbeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because another caller may have filled the cache
            // while this one waited.
            cachedRuntimes = requireCpu
                ? _cachedCpuRuntimes
                : _cachedGpuRuntimes;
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
            // At most 24 candidates are probed, in enumeration order, so private runtimes are
            // tried before the configured interpreter.
            foreach (var candidate in candidates.Take(24))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The third argument selects the CPU-only script for CPU requests and for
                // interpreters inside a CPU profile's folder.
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

                // For CPU, working imports are enough. With a CUDA-capable NVIDIA card only
                // CudaReady counts; otherwise an AMD adapter plus DirectML is needed. Intel-only
                // or GPU-less systems never fit a GPU request.
                var fitsEnvironment = requireCpu
                    ? runtime.ImportsAvailable
                    : hardware.NvidiaDetected && hardware.NvidiaCudaSupported
                        ? runtime.CudaReady
                        : hardware.AmdDetected && runtime.DirectMlReady;
                // The comparison is strictly greater, so on equal scores the earlier candidate
                // stays.
                if (fitsEnvironment &&
                    (best is null || runtime.Score > best.Score))
                {
                    // A CPU request labels the runtime "cpu" even if its probe reported CUDA, and
                    // a GPU runtime that is not CUDA-ready is labelled "directml".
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

            // A profile is provisioned only when no candidate fitted. CPU needs both FallBackToCpu
            // and AutoInstallCpuRuntime. GPU needs AutoInstallCudaRuntime, which also gates the
            // AMD DirectML profile; NVIDIA then gets the modern or legacy profile by the card's
            // name.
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
                // The provisioned runtime replaces best only if IsRuntimeReadyForProfile accepts
                // it; its probe result is logged either way.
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

            // Zero or one runtime, never more.
            var runtimes = best is null ? [] : new[] { best };
            // The log is written on both success and failure, before caching or throwing.
            AppendProbeLog(probes, runtimes.FirstOrDefault(), requireCpu);
            if (runtimes.Length > 0)
            {
                if (requireCpu)
                {
                    _cachedCpuRuntimes = runtimes;
                }
                else
                {
                    _cachedGpuRuntimes = runtimes;
                }

                LastRuntimeDescription = runtimes[0].Description;
                // Any success, CPU included, clears the GPU failure throttle.
                _lastFailedProbeMessage = null;
                return runtimes;
            }

            var hardwareDescription = hardware.Description;
            // Up to 8 candidate errors, each trimmed, form the diagnostic text joined with " | ".
            var diagnostics = probes
                .Where(probe => !string.IsNullOrWhiteSpace(probe.Error))
                .Select(probe => $"{probe.Candidate.DisplayName}: {TrimDiagnostic(probe.Error)}")
                .Take(8)
                .ToArray();
            // The hint is given if a probed runtime reports compute capability major 12 or above,
            // or an adapter name mentions RTX 50 or Blackwell.
            var hasBlackwell = probes.Any(probe =>
                probe.Runtime?.CapabilityMajor >= 12) ||
                hardwareDescription.Contains("RTX 50", StringComparison.OrdinalIgnoreCase) ||
                hardwareDescription.Contains(
                    "Blackwell",
                    StringComparison.OrdinalIgnoreCase);
            var blackwellHint = hasBlackwell
                ? " Für RTX-50-/Blackwell-Grafikkarten wird eine PyTorch-Version mit CUDA 12.8 oder neuer benötigt."
                : hardware.NvidiaDetected && !hardware.NvidiaCudaSupported
                    ? " Die erkannte alte NVIDIA-GPU wird nicht als CUDA-Rechenkarte verwendet; DJ-Play richtet den CPU-Kompatibilitätsmodus ein."
                    : hardware.AmdDetected
                        ? " Für ATI/AMD wird eine private PyTorch-DirectML-Laufzeit eingerichtet."
                        : hardware.IntelDetected
                            ? " Für Intel-Grafik verwendet DJ-Play die private CPU-Kompatibilitätslaufzeit."
                            : " DJ-Play prüft NVIDIA/AMD und verwendet ohne passende Rechen-GPU den CPU-Fallback.";
            var diagText = diagnostics.Length == 0
                ? "Keine Python-Installation mit Torch, Torchaudio, Demucs und SoundFile wurde gefunden."
                : string.Join(" | ", diagnostics);
            var message = requireCpu
                ? $"Keine verwendbare CPU-Demucs-Laufzeit wurde gefunden. {diagText}"
                : $"Keine zur installierten Grafikkarte passende GPU-Demucs-Laufzeit wurde gefunden.{blackwellHint} Erkannte Hardware: {hardwareDescription}. {diagText}";
            // Only GPU failures arm the 30-second throttle checked at the top.
            if (!requireCpu)
            {
                _lastFailedProbeUtc = DateTime.UtcNow;
                _lastFailedProbeMessage = message;
            }
            throw new InvalidOperationException(message);
        }
        finally
        {
            // Released in finally so that an exception or cancellation does not leave the gate
            // held for later callers.
            _runtimeProbeGate.Release();
        }
    }

    /// <summary>
    /// The private runtimes of every profile first, then the configured interpreter; the "py"
    /// launcher is asked for Python 3.11 first. Duplicates by Key are dropped.
    /// </summary>
    private Task<IReadOnlyList<PythonCandidate>> EnumeratePythonCandidatesAsync(CancellationToken cancellationToken)
    {
        var candidates = new List<PythonCandidate>();
        foreach (RuntimeProfile profile in ManagedRuntimeProfiles)
        {
            string root = Path.Combine(_options.RuntimeRootDirectory, profile.DirectoryName);
            // Only paths that exist become candidates.
            candidates.AddRange(EnumeratePythonExecutables(root)
                .Where(File.Exists)
                .Select(path => new PythonCandidate(path, Array.Empty<string>(), profile.DisplayName)));
        }

        string configured = _options.PythonExecutable.Trim();
        if (configured.Length > 0)
        {
            string name = Path.GetFileNameWithoutExtension(configured);
            if (name.Equals("py", StringComparison.OrdinalIgnoreCase))
            {
                // Turns a version such as 3.11.9 into the launcher switch "-3.11", which is passed
                // before the script arguments.
                string version = "-" + string.Join('.', EmbeddedPythonVersion.Split('.').Take(2));
                candidates.Add(new PythonCandidate(configured, [version], configured + " " + version));
            }
            candidates.Add(new PythonCandidate(configured, Array.Empty<string>(), configured));
        }

        // DistinctBy keeps the first occurrence, so a private runtime wins over a configured entry
        // with the same Key.
        IReadOnlyList<PythonCandidate> distinct = candidates.DistinctBy(candidate => candidate.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        return Task.FromResult(distinct);
    }

    /// <summary>
    /// A candidate in a CPU profile's folder is probed with the CPU-only script.
    /// </summary>
    private bool IsCpuRuntimeCandidate(PythonCandidate candidate)
        => ManagedRuntimeProfiles.Where(profile => profile.UsesCpu).Any(profile =>
            candidate.Executable.StartsWith(
                Path.Combine(_options.RuntimeRootDirectory, profile.DirectoryName) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Windows lists its display adapters in the registry; elsewhere only nvidia-smi can name a
    /// GPU, and without it no GPU is reported.
    /// </summary>
    private static async Task<DetectedGpuHardware> DetectGpuHardwareAsync(CancellationToken cancellationToken)
    {
        var names = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            using RegistryKey? displayClass = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // A missing Class key yields no names rather than an error.
            foreach (string subKey in displayClass?.GetSubKeyNames() ?? [])
            {
                try
                {
                    using RegistryKey? adapter = displayClass!.OpenSubKey(subKey);
                    if (adapter?.GetValue("DriverDesc") is string name && !string.IsNullOrWhiteSpace(name))
                        names.Add(name.Trim());
                }
                catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
                {
                    // The "Properties" key is closed to normal users.
                }
            }
        }
        else
        {
            // A failed or timed-out nvidia-smi (15 s) leaves the name list empty, so no GPU is
            // reported.
            ProcessResult smi = await RunProcessAsync("nvidia-smi", ["--query-gpu=name", "--format=csv,noheader"],
                null, null, TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);
            if (smi.Success)
                names.AddRange(smi.Output.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }

        // Identical adapters listed twice collapse to one name.
        names = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        string[] nvidia = names.Where(name => Regex.IsMatch(name, "NVIDIA|GeForce|Quadro|Tesla", RegexOptions.IgnoreCase)).ToArray();
        // Kepler/Maxwell boards (three-digit GeForce numbers, Quadro K) are below the CUDA wheels' range.
        bool cudaSupported = nvidia.Any(name => !Regex.IsMatch(name, @"GeForce\s+(GTX?\s+)?\d{3}\b|Quadro\s+K\d", RegexOptions.IgnoreCase));
        bool modern = nvidia.Any(name => name.Contains("RTX 50", StringComparison.OrdinalIgnoreCase) ||
                                         name.Contains("Blackwell", StringComparison.OrdinalIgnoreCase));
        bool amd = names.Any(name => Regex.IsMatch(name, @"\bAMD\b|Radeon|\bATI\b", RegexOptions.IgnoreCase));
        bool intel = names.Any(name => name.Contains("Intel", StringComparison.OrdinalIgnoreCase));
        // True only on x86 processors lacking AVX2; on other architectures it is false.
        bool legacyCpu = X86Base.IsSupported && !Avx2.IsSupported;
        // With no names found, the description reads "keine GPU erkannt", which also appears in
        // error messages.
        return new DetectedGpuHardware(
            names.Count == 0 ? "keine GPU erkannt" : string.Join(" / ", names),
            nvidia.Length > 0, modern, cudaSupported, legacyCpu, amd, intel);
    }

    /// <summary>
    /// Runs the probe script and reads its ZALREDOR_JSON line. A runtime whose imports fail still
    /// comes back, with ImportsAvailable false and the error; a process that cannot start or
    /// prints no result gives no runtime. Only cancellation is thrown.
    /// </summary>
    private async Task<PythonProbeResult> ProbePythonRuntimeAsync(PythonCandidate candidate, CancellationToken cancellationToken, bool cpuOnly)
    {
        // Prefix arguments such as "-3.11" must come before "-c" for the py launcher.
        var arguments = new List<string>(candidate.PrefixArguments) { "-c", cpuOnly ? PythonCpuProbeScript : PythonProbeScript };
        ProcessResult result = await RunProcessAsync(candidate.Executable, arguments, null, null,
            _options.RuntimeProbeTimeout, cancellationToken).ConfigureAwait(false);
        // If the script prints several marker lines, the last one wins.
        string? line = result.Output.Split('\n').Select(text => text.Trim())
            .LastOrDefault(text => text.StartsWith("ZALREDOR_JSON=", StringComparison.Ordinal));
        if (line is null)
        {
            // Without a marker line, stderr is reported as the reason, or a fixed text if stderr
            // is blank.
            string reason = string.IsNullOrWhiteSpace(result.Error) ? "kein Prüfergebnis ausgegeben" : result.Error;
            return new PythonProbeResult(candidate, null, "Laufzeitprüfung fehlgeschlagen: " + reason);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(line["ZALREDOR_JSON=".Length..]);
            JsonElement json = document.RootElement;
            // A missing or wrongly typed property reads as "", false or 0, so an incomplete JSON
            // object still yields a runtime.
            string Text(string name) => json.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            bool Flag(string name) => json.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
            long Number(string name) => json.TryGetProperty(name, out JsonElement value) && value.TryGetInt64(out long number) ? number : 0;

            bool imports = Flag("imports_ok");
            // CUDA counts as ready only if the device is visible and the smoke test also passed.
            bool cudaReady = Flag("cuda_available") && Flag("cuda_smoke");
            bool directMlReady = Flag("directml_ready");
            int major = (int)Number("capability_major");
            int minor = (int)Number("capability_minor");
            long totalMemory = Number("total_memory_bytes");
            // CUDA ranks first, newer and larger cards higher; DirectML next, a plain import last.
            int score = (cudaReady ? 1000 + major * 10 + minor : 0) + (directMlReady ? 500 : 0) + (imports ? 100 : 0)
                        + (int)Math.Min(99, totalMemory / OneGibibyte);
            IReadOnlyList<string> architectures = json.TryGetProperty("arch_list", out JsonElement list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(item => item.ToString()).ToArray()
                : Array.Empty<string>();
            // The device is "cuda", "directml" or "cpu" in that priority. The interpreter path
            // reported by the script replaces the candidate's path when it is non-empty.
            var runtime = new PythonRuntime(candidate, cudaReady ? "cuda" : directMlReady ? "directml" : "cpu",
                imports, Flag("cuda_available"), Flag("cuda_smoke"), Text("device_name"), major, minor,
                totalMemory, Number("free_memory_bytes"), Text("torch_version"), Text("torch_cuda"), architectures,
                Text("python") is { Length: > 0 } path ? path : candidate.Executable,
                cudaReady, directMlReady, Text("directml_device"), Text("directml_error"), score);
            // An error text can accompany a valid runtime, for example a failed smoke test, and is
            // logged and shown in diagnostics.
            string error = string.Join(" | ", new[] { Text("error"), Text("smoke_error") }.Where(text => text.Length > 0));
            return new PythonProbeResult(candidate, runtime, error);
        }
        catch (JsonException ex)
        {
            // Malformed JSON is reported like a failed probe, with no runtime.
            return new PythonProbeResult(candidate, null, "Prüfergebnis unlesbar: " + ex.Message);
        }
    }

    /// <summary>
    /// Writes one PRÜFUNG line per probe, then a single AUSWAHL line naming the choice or its
    /// absence.
    /// </summary>
    private void AppendProbeLog(IReadOnlyList<PythonProbeResult> probes, PythonRuntime? chosen, bool requireCpu)
    {
        foreach (PythonProbeResult probe in probes)
        {
            AppendRuntimeLog($"PRÜFUNG {(requireCpu ? "CPU" : "GPU")} | {probe.Candidate.DisplayName} | {probe.Candidate.Key} | " +
                             $"{probe.Runtime?.Description ?? "keine Laufzeit"}" +
                             (string.IsNullOrWhiteSpace(probe.Error) ? "" : " | Fehler=" + TrimDiagnostic(probe.Error)));
        }
        AppendRuntimeLog($"AUSWAHL {(requireCpu ? "CPU" : "GPU")} | {chosen?.Description ?? "keine passende Laufzeit"}");
    }

    /// <summary>
    /// Drops a failed GPU runtime, so the next separation probes again instead of reusing it.
    /// </summary>
    private void InvalidateRuntime(PythonRuntime runtime)
        => _cachedGpuRuntimes = _cachedGpuRuntimes?
            .Where(cached => !string.Equals(cached.Candidate.Key, runtime.Candidate.Key, StringComparison.OrdinalIgnoreCase))
            .ToArray();
}
