/*
 * Splits an audio track into one WAV file per StemKind value by running a Demucs script in an
 * external Python interpreter, and reports which GPU or CPU Python runtime is usable for that
 * work. ProbeAccelerationAsync detects the GPU hardware, probes up to 24 interpreter candidates,
 * may set up a managed runtime, and caches the chosen runtimes and a status summary; a semaphore
 * lets only one probe run at a time. SeparateAsync returns a complete per-track cache when one
 * exists. Otherwise it tries GPU runtimes, with a reduced-memory retry, and then CPU runtimes,
 * each run in its own folder under a throwaway work directory, and copies the first complete
 * result into the cache. Each separation gets a linked cancellation source keyed by track id, so
 * CancelSeparation or a newer separation of the same track can stop it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;

namespace ZalreDor.Stems;

public sealed partial class DemucsStemSeparationService : IStemSeparationService
{
    private readonly DemucsOptions _options;
    /// <summary>
    /// Serialises the expensive probe in ProbeAccelerationAsync so that concurrent callers wait
    /// here and then reuse the status the first caller cached.
    /// </summary>
    private readonly SemaphoreSlim _runtimeProbeGate = new(1, 1);
    /// <summary>
    /// One linked token source per track id that is being separated. SeparateAsync adds the entry
    /// and removes it again, and CancelSeparation cancels through it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _activeSeparations = new();
    /// <summary>
    /// Single-element list holding the selected CUDA or DirectML runtime. ProbeAccelerationAsync
    /// writes it only when an accelerated runtime was found.
    /// </summary>
    private IReadOnlyList<PythonRuntime>? _cachedGpuRuntimes;
    /// <summary>
    /// CPU runtime list. ProbeAccelerationAsync fills it from the CPU fallback candidate, or from
    /// the accelerated runtime with its device switched to "cpu" when nothing was cached before.
    /// </summary>
    private IReadOnlyList<PythonRuntime>? _cachedCpuRuntimes;
    /// <summary>
    /// Message explaining why no runtime at all was usable. It is cleared whenever a probe finds a
    /// GPU or CPU runtime.
    /// </summary>
    private string? _lastFailedProbeMessage;
    /// <summary>
    /// Time of the last probe that found neither a GPU nor a CPU runtime.
    /// </summary>
    private DateTime _lastFailedProbeUtc = DateTime.MinValue;
    /// <summary>
    /// Last probe summary returned by ProbeAccelerationAsync. It is reused indefinitely once it
    /// shows any ready path, and for two minutes when it shows none.
    /// </summary>
    private StemAccelerationStatus? _cachedAccelerationStatus;
    /// <summary>
    /// Time at which the cached summary was built. It drives the two-minute retry window for probes
    /// that found nothing.
    /// </summary>
    private DateTime _cachedAccelerationStatusUtc = DateTime.MinValue;
    private DateTime _lastManagedInstallAttemptUtc = DateTime.MinValue;

    private const string EmbeddedPythonVersion = "3.11.9";
    private const string EmbeddedPythonArchiveName = "python-3.11.9-embed-amd64.zip";
    private const string EmbeddedPythonUrl = "https://www.python.org/ftp/python/3.11.9/python-3.11.9-embed-amd64.zip";
    private const string EmbeddedPythonMd5 = "6d9aa08531d48fcc261ba667e2df17c4";
    private const string PipZipAppUrl = "https://bootstrap.pypa.io/pip/pip.pyz";
    private const string DemucsArchiveName = "demucs-4.0.1.tar.gz";
    private const string DemucsArchiveUrl = "https://files.pythonhosted.org/packages/87/38/55f835ebd9f443465087a6954ede19d4a41aebdf5e28567e89b99d6d2f57/demucs-4.0.1.tar.gz";
    private const string DemucsArchiveMd5 = "cad559f2eee23f675ad38b8a583249da";

    private const string UserGpuPreferencesRegistryPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
    /// <summary>
    /// Memory thresholds below are written as multiples of this value. For example, 6 * OneGibibyte
    /// is 6,442,450,944 bytes.
    /// </summary>
    private const long OneGibibyte = 1024L * 1024L * 1024L;

    // Schlanke CPU-Vorprüfung: Import + kleiner Tensorrechenlauf laufen in
    // einem einzigen Python-Prozess. Keine Modellgewichte und keine CUDA-Synchro-
    // nisation.
    private const string PythonCpuProbeScript = @"import json
import os
import sys
import types

# Auf alten Mobilprozessoren bleibt der Selbsttest bewusst einkernig. Das
# verhindert, dass MKL/OpenMP bereits beim Programmstart die Audiowiedergabe
# belastet oder der Test wegen Thread-Initialisierung unnötig lange dauert.
os.environ.setdefault('CUDA_VISIBLE_DEVICES', '-1')
os.environ.setdefault('OMP_NUM_THREADS', '1')
os.environ.setdefault('MKL_NUM_THREADS', '1')
os.environ.setdefault('OPENBLAS_NUM_THREADS', '1')
os.environ.setdefault('NUMEXPR_NUM_THREADS', '1')

result = {
    'python': sys.executable,
    'imports_ok': False,
    'cuda_available': False,
    'cuda_smoke': False,
    'device_name': 'CPU',
    'capability_major': 0,
    'capability_minor': 0,
    'total_memory_bytes': 0,
    'free_memory_bytes': 0,
    'torch_version': '',
    'torch_cuda': '',
    'arch_list': [],
    'error': '',
    'smoke_error': '',
    'directml_ready': False,
    'directml_device': '',
    'directml_error': ''
}

try:
    import torch
    try:
        torch.set_num_threads(1)
    except Exception:
        pass
    try:
        torch.set_num_interop_threads(1)
    except Exception:
        pass

    import torchaudio
    import numpy
    import yaml
    import einops
    import tqdm

    # Derselbe minimale Importpfad wie im eigentlichen DJ-Play-Runner, jedoch
    # ohne jede CUDA-/DirectML-Abfrage.
    dora_module = types.ModuleType('dora')
    dora_log_module = types.ModuleType('dora.log')
    dora_log_module.fatal = lambda message: (_ for _ in ()).throw(RuntimeError(str(message)))
    dora_log_module.bold = lambda message: str(message)
    dora_module.log = dora_log_module
    sys.modules.setdefault('dora', dora_module)
    sys.modules.setdefault('dora.log', dora_log_module)

    omegaconf_module = types.ModuleType('omegaconf')
    class _OmegaConf:
        @staticmethod
        def to_container(value, resolve=False):
            return value
    omegaconf_module.OmegaConf = _OmegaConf
    sys.modules.setdefault('omegaconf', omegaconf_module)

    def _unused_optional_dependency(*args, **kwargs):
        raise RuntimeError('Dieser optionale Demucs-Pfad wird von htdemucs_6s nicht verwendet')

    julius_module = types.ModuleType('julius')
    julius_module.resample_frac = _unused_optional_dependency
    sys.modules.setdefault('julius', julius_module)

    openunmix_module = types.ModuleType('openunmix')
    openunmix_filtering_module = types.ModuleType('openunmix.filtering')
    openunmix_filtering_module.wiener = _unused_optional_dependency
    openunmix_module.filtering = openunmix_filtering_module
    sys.modules.setdefault('openunmix', openunmix_module)
    sys.modules.setdefault('openunmix.filtering', openunmix_filtering_module)

    from demucs.apply import apply_model
    from demucs.pretrained import get_model

    # Ein kleiner echter CPU-Operator erkennt eine unbrauchbare Torch-DLL,
    # ohne bereits das große Stem-Modell zu laden oder herunterzuladen.
    left = torch.arange(16, dtype=torch.float32).reshape(4, 4)
    right = torch.eye(4, dtype=torch.float32)
    check = torch.mm(left, right)
    if float(check.sum().item()) <= 0:
        raise RuntimeError('Der CPU-Rechentest lieferte kein gültiges Ergebnis.')

    result['imports_ok'] = True
    result['torch_version'] = str(torch.__version__)
    result['torch_cuda'] = str(torch.version.cuda or '')
except BaseException as ex:
    result['error'] = type(ex).__name__ + ': ' + str(ex)

print('ZALREDOR_JSON=' + json.dumps(result, ensure_ascii=False), flush=True)";

    /// <summary>
    /// Full probe script. It imports torch and the Demucs stack with placeholder modules registered
    /// first, and when CUDA reports available it multiplies two 256x256 matrices on device 0 and
    /// reads the card's memory. A second, separate try block tests DirectML with a 32x32 addition,
    /// so it still runs when the first block failed. The script prints its result as one JSON line
    /// after the ZALREDOR_JSON= marker.
    /// </summary>
    private const string PythonProbeScript = @"import json
import sys
import traceback

result = {
    'python': sys.executable,
    'imports_ok': False,
    'cuda_available': False,
    'cuda_smoke': False,
    'device_name': '',
    'capability_major': 0,
    'capability_minor': 0,
    'total_memory_bytes': 0,
    'free_memory_bytes': 0,
    'torch_version': '',
    'torch_cuda': '',
    'arch_list': [],
    'error': '',
    'smoke_error': '',
    'directml_ready': False,
    'directml_device': '',
    'directml_error': ''
}

try:
    import types
    import torch
    import torchaudio
    import numpy
    import yaml
    import einops
    import tqdm

    # Derselbe minimale Importpfad wie im eigentlichen DJ-Play-Runner.
    dora_module = types.ModuleType('dora')
    dora_log_module = types.ModuleType('dora.log')
    dora_log_module.fatal = lambda message: (_ for _ in ()).throw(RuntimeError(str(message)))
    dora_log_module.bold = lambda message: str(message)
    dora_module.log = dora_log_module
    sys.modules.setdefault('dora', dora_module)
    sys.modules.setdefault('dora.log', dora_log_module)

    omegaconf_module = types.ModuleType('omegaconf')
    class _OmegaConf:
        @staticmethod
        def to_container(value, resolve=False):
            return value
    omegaconf_module.OmegaConf = _OmegaConf
    sys.modules.setdefault('omegaconf', omegaconf_module)

    def _unused_optional_dependency(*args, **kwargs):
        raise RuntimeError('Dieser optionale Demucs-Pfad wird von htdemucs_6s nicht verwendet')

    julius_module = types.ModuleType('julius')
    julius_module.resample_frac = _unused_optional_dependency
    sys.modules.setdefault('julius', julius_module)

    openunmix_module = types.ModuleType('openunmix')
    openunmix_filtering_module = types.ModuleType('openunmix.filtering')
    openunmix_filtering_module.wiener = _unused_optional_dependency
    openunmix_module.filtering = openunmix_filtering_module
    sys.modules.setdefault('openunmix', openunmix_module)
    sys.modules.setdefault('openunmix.filtering', openunmix_filtering_module)

    from demucs.apply import apply_model
    from demucs.pretrained import get_model
    result['imports_ok'] = True
    result['torch_version'] = str(torch.__version__)
    result['torch_cuda'] = str(torch.version.cuda or '')
    result['cuda_available'] = bool(torch.cuda.is_available())
    try:
        result['arch_list'] = list(torch.cuda.get_arch_list())
    except Exception:
        result['arch_list'] = []

    if result['cuda_available']:
        try:
            result['device_name'] = str(torch.cuda.get_device_name(0))
            capability = torch.cuda.get_device_capability(0)
            result['capability_major'] = int(capability[0])
            result['capability_minor'] = int(capability[1])
            properties = torch.cuda.get_device_properties(0)
            result['total_memory_bytes'] = int(properties.total_memory)

            # Ein echter Kerneltest erkennt alte Torch-Wheels, die zwar CUDA=True
            # melden, aber für neue SM-Generationen wie RTX 50 / SM 12.0 keinen
            # ausführbaren Kernel enthalten.
            left = torch.randn((256, 256), device='cuda', dtype=torch.float32)
            right = torch.randn((256, 256), device='cuda', dtype=torch.float32)
            product = torch.mm(left, right)
            _ = float(product[0, 0].item())
            torch.cuda.synchronize()
            del left, right, product
            torch.cuda.empty_cache()
            try:
                free_memory, total_memory = torch.cuda.mem_get_info()
                result['free_memory_bytes'] = int(free_memory)
                result['total_memory_bytes'] = int(total_memory)
            except Exception:
                pass
            result['cuda_smoke'] = True
        except Exception as ex:
            result['smoke_error'] = str(ex)
except Exception as ex:
    result['error'] = str(ex)

try:
    import torch
    import torch_directml
    dml_device = torch_directml.device()
    dml_tensor = torch.ones((32, 32), device=dml_device, dtype=torch.float32)
    dml_result = (dml_tensor + dml_tensor).to('cpu')
    _ = float(dml_result[0, 0].item())
    result['directml_ready'] = True
    try:
        result['directml_device'] = str(torch_directml.device_name(0))
    except Exception:
        result['directml_device'] = str(dml_device)
except Exception as ex:
    result['directml_error'] = str(ex)

print('ZALREDOR_JSON=' + json.dumps(result, ensure_ascii=False))";

    public event EventHandler<StemRuntimeSetupProgress>? RuntimeSetupProgressChanged;

    public string BackendId => "python-demucs-htdemucs6s-gpu-autoselect-v5-direct-demucs-archive";
    /// <summary>
    /// Human-readable description of the runtime last chosen, either by a probe or by a successful
    /// separation. It stays null until one of those happens.
    /// </summary>
    public string? LastRuntimeDescription { get; private set; }

    /// <summary>
    /// Only stores the options; all runtime discovery is deferred to the first probe or separation.
    /// </summary>
    public DemucsStemSeparationService(DemucsOptions options) => _options = options;

    /// <summary>
    /// Builds the combined GPU and CPU readiness status and, as a side effect, fills the runtime
    /// caches and LastRuntimeDescription. The result comes from a cache unless a fresh probe is
    /// due.
    /// </summary>
    public async Task<StemAccelerationStatus> ProbeAccelerationAsync(
        CancellationToken cancellationToken = default)
    {
        // A cached status is reused forever once any path is ready. A status with nothing ready is
        // reused only for two minutes: one cached 90 s ago is returned, while one cached 150 s ago
        // triggers a new probe.
        if (_cachedAccelerationStatus is not null &&
            (_cachedAccelerationStatus.CudaLegacyReady ||
             _cachedAccelerationStatus.CudaModernReady ||
             _cachedAccelerationStatus.AmdDirectMlReady ||
             _cachedAccelerationStatus.CpuFallbackReady ||
             DateTime.UtcNow - _cachedAccelerationStatusUtc < TimeSpan.FromMinutes(2)))
        {
            return _cachedAccelerationStatus;
        }

        // The same cache test is repeated after acquiring the gate, because another caller may
        // have finished a probe while this one waited.
        await _runtimeProbeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_cachedAccelerationStatus is not null &&
                (_cachedAccelerationStatus.CudaLegacyReady ||
                 _cachedAccelerationStatus.CudaModernReady ||
                 _cachedAccelerationStatus.AmdDirectMlReady ||
                 _cachedAccelerationStatus.CpuFallbackReady ||
                 DateTime.UtcNow - _cachedAccelerationStatusUtc < TimeSpan.FromMinutes(2)))
            {
                return _cachedAccelerationStatus;
            }

            // All hardware flags below come from this one detection. The rest of the method
            // combines them with what each Python candidate can actually run.
            DetectedGpuHardware detectedHardware = await DetectGpuHardwareAsync(cancellationToken).ConfigureAwait(false);
            string hardware = detectedHardware.Description;
            bool hardwareIsModern = detectedHardware.NvidiaModern;
            bool nvidiaPhysicallyDetected = detectedHardware.NvidiaDetected;
            // CUDA selection is allowed only when the GPU is both detected and marked as
            // CUDA-supported; a detected but unsupported card counts as not CUDA-capable.
            bool hardwareIsCudaNvidia = detectedHardware.NvidiaDetected && detectedHardware.NvidiaCudaSupported;
            bool amdDetected = detectedHardware.AmdDetected;
            bool intelDetected = detectedHardware.IntelDetected;
            // Legacy means a CUDA-capable card that is not modern. Both flags may be raised later
            // from the compute capability of the runtime that is chosen.
            bool legacyDetected = hardwareIsCudaNvidia && !hardwareIsModern;
            bool modernDetected = hardwareIsModern;
            PythonRuntime? bestCudaRuntime = null;
            PythonRuntime? bestDirectMlRuntime = null;
            PythonRuntime? cpuRuntime = null;
            bool directMlReady = false;
            // Per-candidate error texts. They are shown to the user only when no accelerated
            // runtime was chosen, and then at most five of them.
            var diagnostics = new List<string>();

            // Only the first 24 candidates are probed, in the order the enumeration returns them,
            // which bounds the probe time on machines with many interpreters.
            IReadOnlyList<PythonCandidate> candidates = await EnumeratePythonCandidatesAsync(cancellationToken).ConfigureAwait(false);
            foreach (PythonCandidate candidate in candidates.Take(24))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The third argument asks for the lighter CPU-only probe for candidates that
                // IsCpuRuntimeCandidate classifies as CPU runtimes.
                PythonProbeResult outcome = await ProbePythonRuntimeAsync(
                    candidate,
                    cancellationToken,
                    IsCpuRuntimeCandidate(candidate)).ConfigureAwait(false);
                // Errors are recorded even when the probe also returned a runtime, so partial
                // failures still appear in diagnostics.
                if (!string.IsNullOrWhiteSpace(outcome.Error))
                {
                    diagnostics.Add(candidate.DisplayName + ": " + TrimDiagnostic(outcome.Error));
                }

                PythonRuntime? acceleratedRuntime = outcome.Runtime;
                if (acceleratedRuntime is null)
                {
                    continue;
                }

                // Der Prozessor ist nur der letzte Rückfall. Jede funktionsfähige
                // GPU-Laufzeit hat Vorrang.
                if (acceleratedRuntime.ImportsAvailable && cpuRuntime is null)
                {
                    // The first candidate whose imports work becomes the CPU fallback. A copy is
                    // made with Device set to "cpu", and later candidates never replace it.
                    cpuRuntime = acceleratedRuntime with { Device = "cpu" };
                }

                // AMD->DirectML ist heute ein echter und empfohlener Pfad.
                // NVIDIA->CUDA wird bewusst nicht durch einen DirectML-Fallback
                // überdeckt; die CPU bleibt der letzte Fallback, falls keine
                // kompatible NVIDIA-/PyTorch-Laufzeit verfügbar ist.
                if (acceleratedRuntime.DirectMlReady && amdDetected && !hardwareIsCudaNvidia)
                {
                    // DirectML counts only on amdDetected hardware without a CUDA-capable card. On
                    // a CUDA machine a DirectML-ready interpreter is ignored for acceleration.
                    directMlReady = true;
                    // Among DirectML candidates the highest Score wins; on equal scores the
                    // earlier candidate is kept.
                    if (bestDirectMlRuntime is null || acceleratedRuntime.Score > bestDirectMlRuntime.Score)
                    {
                        bestDirectMlRuntime = acceleratedRuntime with { Device = "directml" };
                    }
                }

                // A candidate can only become the CUDA runtime when the hardware is CUDA-capable
                // and the candidate itself reports CudaReady.
                if (!hardwareIsCudaNvidia || !acceleratedRuntime.CudaReady)
                {
                    continue;
                }

                // Same rule as for DirectML: a strictly higher Score replaces the current choice.
                if (bestCudaRuntime is null || acceleratedRuntime.Score > bestCudaRuntime.Score)
                {
                    bestCudaRuntime = acceleratedRuntime;
                }
            }

            // A managed GPU runtime is provisioned only when no candidate gave CUDA or DirectML
            // and AutoInstallCudaRuntime is enabled.
            if (bestCudaRuntime is null &&
                bestDirectMlRuntime is null &&
                _options.AutoInstallCudaRuntime)
            {
                // The profile follows the hardware: a CUDA-capable card gets the modern or legacy
                // profile, amdDetected hardware gets the DirectML profile, and anything else gets
                // null, which means nothing is installed.
                RuntimeProfile? requiredProfile =
                    hardwareIsCudaNvidia
                        ? (hardwareIsModern ? ModernRuntimeProfile : LegacyRuntimeProfile)
                        : (amdDetected ? AmdDirectMlRuntimeProfile : null);

                if (requiredProfile is not null)
                {
                    PythonProbeResult setupOutcome = await TryProvisionManagedRuntimeAsync(
                        hardware,
                        requiredProfile,
                        cancellationToken).ConfigureAwait(false);
                    // Provisioning errors are inserted at index 0 so that they survive the later
                    // cut to the first five diagnostics.
                    if (!string.IsNullOrWhiteSpace(setupOutcome.Error))
                    {
                        diagnostics.Insert(0, "Automatische Stem-Laufzeit: "
                            + TrimDiagnostic(setupOutcome.Error));
                    }

                    PythonRuntime? preparedRuntime = setupOutcome.Runtime;
                    // The provisioned runtime is used only if it is GPU-ready. CUDA takes
                    // precedence over DirectML, and the runtime also becomes the CPU fallback when
                    // none exists yet.
                    if (preparedRuntime is not null && preparedRuntime.GpuReady)
                    {
                        if (preparedRuntime.CudaReady)
                        {
                            bestCudaRuntime = preparedRuntime;
                        }
                        else if (preparedRuntime.DirectMlReady)
                        {
                            bestDirectMlRuntime = preparedRuntime with { Device = "directml" };
                        }

                        if (cpuRuntime is null)
                        {
                            cpuRuntime = preparedRuntime with { Device = "cpu" };
                        }
                    }
                }
            }

            // A CPU-only runtime may be provisioned only when no GPU runtime exists and both
            // FallBackToCpu and AutoInstallCpuRuntime are enabled.
            bool canProvisionCpuProbeRuntime =
                bestCudaRuntime is null &&
                bestDirectMlRuntime is null &&
                _options.FallBackToCpu &&
                _options.AutoInstallCpuRuntime;

            if (cpuRuntime is null && canProvisionCpuProbeRuntime)
            {
                // The CPU profile is chosen from the detected hardware, not from what any
                // candidate reported.
                RuntimeProfile probeProfile = GetCpuCompatibilityProfile(detectedHardware);

                PythonProbeResult setupOutcome = await TryProvisionManagedRuntimeAsync(
                    hardware,
                    probeProfile,
                    cancellationToken).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(setupOutcome.Error))
                {
                    diagnostics.Insert(0, "Automatische CPU-Stem-Laufzeit: "
                        + TrimDiagnostic(setupOutcome.Error));
                }

                PythonRuntime? preparedRuntime = setupOutcome.Runtime;
                // A provisioned CPU runtime is kept only when its imports succeeded; otherwise
                // cpuRuntime stays null and the status reports that no runtime is ready.
                if (preparedRuntime is not null && preparedRuntime.ImportsAvailable)
                {
                    cpuRuntime = preparedRuntime with { Device = "cpu" };
                }
            }

            // CUDA is preferred over DirectML. When both exist, the DirectML runtime affects only
            // the status flags, not the cached runtime.
            PythonRuntime? acceleratedRuntimeForSelection = bestCudaRuntime ?? bestDirectMlRuntime;
            if (acceleratedRuntimeForSelection is not null)
            {
                _cachedGpuRuntimes = new[] { acceleratedRuntimeForSelection };
                // The CPU cache is set only when empty, from the accelerated runtime switched to
                // "cpu". The separately found cpuRuntime is not cached on this branch.
                if (_cachedCpuRuntimes is null) _cachedCpuRuntimes = new[] { acceleratedRuntimeForSelection with { Device = "cpu" } };
                LastRuntimeDescription = acceleratedRuntimeForSelection.Description;
                _lastFailedProbeMessage = null;
                if (acceleratedRuntimeForSelection.CudaReady)
                {
                    // The capability major version splits legacy from modern: a runtime on a card
                    // with capability 8.6 marks legacy, and one with 12.0 marks modern.
                    legacyDetected = legacyDetected || acceleratedRuntimeForSelection.CapabilityMajor < 12;
                    modernDetected = modernDetected || acceleratedRuntimeForSelection.CapabilityMajor >= 12;
                }
                directMlReady = directMlReady || acceleratedRuntimeForSelection.DirectMlReady;
            }
            else
            {
                if (cpuRuntime is not null)
                {
                    // Only the CPU cache is refreshed here; a GPU list cached by an earlier probe
                    // is left unchanged.
                    _cachedCpuRuntimes = new[] { cpuRuntime };
                }

                if (cpuRuntime is not null)
                {
                    LastRuntimeDescription = cpuRuntime.Description;
                    _lastFailedProbeMessage = null;
                }
                else
                {
                    // The failure message is chosen in a fixed order: modern card first, then
                    // amdDetected, then intelDetected, then a generic text.
                    _lastFailedProbeUtc = DateTime.UtcNow;
                    _lastFailedProbeMessage = modernDetected
                        ? "RTX-50/Blackwell wurde erkannt, aber weder CUDA noch CPU-Fallback sind verwendbar."
                        : amdDetected
                            ? "ATI/AMD wurde erkannt, aber weder DirectML noch CPU-Fallback sind verwendbar."
                        : intelDetected
                            ? "Intel-Grafik wurde erkannt, aber die private CPU-Stem-Laufzeit ist nicht verwendbar."
                            : "Keine kompatible GPU- oder CPU-PyTorch-Laufzeit gefunden.";
                }
            }

            // CUDA readiness is reported only from bestCudaRuntime, using the same capability
            // split at major version 12.
            bool cudaLegacy = bestCudaRuntime?.CudaReady == true && bestCudaRuntime.CapabilityMajor < 12;
            bool cudaModern = bestCudaRuntime?.CudaReady == true && bestCudaRuntime.CapabilityMajor >= 12;
            // DirectML is reported ready from the chosen DirectML runtime, or from the selected
            // runtime when it is DirectML-ready on amdDetected hardware.
            bool directMlCurrentReady = bestDirectMlRuntime?.DirectMlReady == true ||
                                        (acceleratedRuntimeForSelection?.DirectMlReady == true && amdDetected);
            // CPU readiness also counts the accelerated runtime, because its imports are enough to
            // run Demucs with the device set to "cpu".
            bool cpuCurrentReady = cpuRuntime?.ImportsAvailable == true || acceleratedRuntimeForSelection?.ImportsAvailable == true;
            // Summary texts are joined with " · " into the status message, hardware description
            // first.
            var messages = new List<string>
            {
                "Hardware: " + hardware
            };
            // Only one explanatory line is added, taken from the first matching case: chosen
            // runtime, modern card, unsupported old card, legacy card, then amdDetected.
            if (acceleratedRuntimeForSelection is not null)
            {
                messages.Add(acceleratedRuntimeForSelection.Description);
            }
            else if (modernDetected)
            {
                messages.Add("RTX-50/Blackwell erkannt; DJ-Play CUDA-Neu-Laufzeit nicht einsatzbereit");
            }
            else if (nvidiaPhysicallyDetected && !detectedHardware.NvidiaCudaSupported)
            {
                messages.Add("Alte NVIDIA-GPU erkannt; aktueller CUDA-Pfad nicht kompatibel, CPU-Modus wird verwendet");
            }
            else if (legacyDetected)
            {
                messages.Add("NVIDIA-GPU erkannt, aber keine passende CUDA-PyTorch-Laufzeit gefunden");
            }
            else if (amdDetected)
            {
                messages.Add("ATI/AMD-GPU erkannt, aber keine passende PyTorch-DirectML-Laufzeit gefunden");
            }
            messages.Add(cpuCurrentReady
                ? (acceleratedRuntimeForSelection is null
                    ? "CPU-Demucs-Kompatibilitätsmodus ist bereit"
                    : "CPU-Demucs-Fallback ist zusätzlich vorhanden")
                : "Keine private Stem-Laufzeit mit Torch, Torchaudio, Demucs und SoundFile gefunden");
            // Candidate diagnostics appear only when no accelerated runtime was chosen, limited to
            // the first five and joined with " | ".
            if (diagnostics.Count > 0 && acceleratedRuntimeForSelection is null)
            {
                messages.Add(string.Join(" | ", diagnostics.Take(5)));
            }

            // In the third argument && binds tighter than ||, so it reads directMlCurrentReady ||
            // (directMlReady && amdDetected).
            _cachedAccelerationStatus = new StemAccelerationStatus(
                cudaLegacy, cudaModern, directMlCurrentReady || directMlReady && amdDetected,
                legacyDetected, modernDetected, amdDetected, intelDetected,
                cpuCurrentReady, string.Join(" · ", messages));
            // The timestamp is set after every fresh probe, and it only matters for statuses that
            // have nothing ready.
            _cachedAccelerationStatusUtc = DateTime.UtcNow;
            return _cachedAccelerationStatus;
        }
        finally
        {
            // Released in finally, so a cancelled or failing probe never leaves later callers
            // blocked on the gate.
            _runtimeProbeGate.Release();
        }
    }

    /// <summary>
    /// Each track's stems live in their own folder under CacheDirectory, named by GetCacheKey.
    /// </summary>
    public string GetTrackCacheDirectory(TrackMetadata track)
        => Path.Combine(_options.CacheDirectory, GetCacheKey(track));

    /// <summary>
    /// The key is the fingerprint cut to its first 32 characters; a 40-character fingerprint keeps
    /// characters 0 to 31. A blank fingerprint falls back to the track id as 32 hex digits. Tracks
    /// whose fingerprints agree in the first 32 characters share one cache folder.
    /// </summary>
    public static string GetCacheKey(TrackMetadata track)
        => string.IsNullOrWhiteSpace(track.Fingerprint) ? track.Id.ToString("N")
           : (track.Fingerprint.Length <= 32 ? track.Fingerprint : track.Fingerprint[..32]);

    /// <summary>
    /// Returns the track's stems from the cache, or produces them by trying the GPU and then the
    /// CPU runtimes in turn. It throws InvalidOperationException when no runtime succeeds or when
    /// the output is incomplete.
    /// </summary>
    public async Task<IReadOnlyList<StemFile>> SeparateAsync(TrackMetadata track,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(track);
        Directory.CreateDirectory(_options.CacheDirectory);
        string cacheDirectory = GetTrackCacheDirectory(track);
        Directory.CreateDirectory(cacheDirectory);
        // A cache counts as complete only when every StemKind file exists. A partial cache is
        // regenerated, and the copy below overwrites the files that were already there.
        IReadOnlyList<StemFile> cached = GetCachedStemFiles(cacheDirectory);
        if (cached.Count == Enum.GetValues<StemKind>().Length) return cached;
        // The linked source lets CancelSeparation cancel this run even when the caller's token is
        // never cancelled.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A second separation of the same track id replaces the first one's source. The first
        // source is cancelled and disposed, so the earlier call stops at its next cancellation
        // check.
        _activeSeparations.AddOrUpdate(
            track.Id,
            linkedCts,
            (_, existing) =>
            {
                try { existing.Cancel(); } catch { /* best effort */ }
                try { existing.Dispose(); } catch { /* best effort */ }
                return linkedCts;
            });
        // The parameter is replaced so that every later await observes both the caller's token and
        // CancelSeparation.
        cancellationToken = linkedCts.Token;

        // A new Guid makes the work folder unique per call, so parallel runs for the same cache
        // key cannot collide. The finally block deletes the folder.
        string workDirectory = Path.Combine(_options.CacheDirectory, ".work", GetCacheKey(track) + "_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(workDirectory);
            // The device option is trimmed and lower-cased; only "cpu" skips the GPU stage, and
            // any other value tries the GPU first.
            string requestedDevice = _options.Device.Trim().ToLowerInvariant();
            var attempts = new List<string>();
            ProcessResult? successfulResult = null;
            PythonRuntime? successfulRuntime = null;

            if (!requestedDevice.Equals("cpu", StringComparison.OrdinalIgnoreCase))
            {
                // A failure while resolving GPU runtimes is recorded and the method continues with
                // the CPU stage. Cancellation is rethrown instead.
                IReadOnlyList<PythonRuntime> gpuRuntimes = Array.Empty<PythonRuntime>();
                try
                {
                    gpuRuntimes = await ResolveRuntimeCandidatesAsync(requireCpu: false, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    attempts.Add("GPU-Erkennung: " + TrimDiagnostic(ex.Message));
                }

                // Numbers each GPU attempt so that its folders get distinct names such as
                // "gpu-01-primary" and "gpu-01-reduced".
                int gpuAttemptIndex = 0;
                foreach (PythonRuntime runtime in gpuRuntimes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    gpuAttemptIndex++;

                    // The segment and low-memory mode come from the card's memory. A 5 GiB card
                    // gets a 6.0 s segment in normal mode; a 3 GiB card gets 4.0 s in low-memory
                    // mode; 8 GiB or unknown memory keeps the model default.
                    double? preferredSegment = GetPreferredCudaSegmentSeconds(runtime);
                    bool lowMemoryMode = IsLowMemoryCudaRuntime(runtime);
                    string primaryWorkDirectory = Path.Combine(workDirectory, $"gpu-{gpuAttemptIndex:00}-primary");
                    Directory.CreateDirectory(primaryWorkDirectory);
                    ProcessResult primaryResult = await RunDemucsAsync(track.FilePath, primaryWorkDirectory, runtime,
                        cancellationToken, preferredSegment, lowMemoryMode).ConfigureAwait(false);
                    // Every run, successful or not, is written to the execution log before its
                    // result is checked.
                    AppendStemExecutionLog(track, runtime, lowMemoryMode ? "CUDA-Speichermodus" : "CUDA-Standard", preferredSegment, primaryResult);
                    if (primaryResult.Success)
                    {
                        successfulResult = primaryResult;
                        successfulRuntime = runtime;
                        break;
                    }

                    // A second run with a shorter segment follows when the card is already in
                    // low-memory mode, or when the error text looks like a memory shortage.
                    if (lowMemoryMode || ShouldRetryCudaInReducedMemoryMode(primaryResult.Error))
                    {
                        // The retry segment is half the primary one, never below 2 s: 6.0 gives
                        // 3.0, 4.0 gives 2.0, and the model default gives 3.9.
                        double retrySegment = GetReducedCudaSegmentSeconds(preferredSegment);
                        string retryWorkDirectory = Path.Combine(
                            workDirectory,
                            $"gpu-{gpuAttemptIndex:00}-reduced");
                        Directory.CreateDirectory(retryWorkDirectory);
                        ProcessResult retryResult = await RunDemucsAsync(track.FilePath, retryWorkDirectory, runtime,
                            cancellationToken, retrySegment, lowMemoryMode: true).ConfigureAwait(false);
                        AppendStemExecutionLog(track, runtime, "CUDA-Notfallmodus", retrySegment, retryResult);
                        if (retryResult.Success)
                        {
                            successfulResult = retryResult;
                            successfulRuntime = runtime;
                            break;
                        }
                        // The retry's error replaces the primary one, so the attempt summary shows
                        // the last failure for this runtime.
                        primaryResult = retryResult;
                    }

                    attempts.Add(runtime.Description + ": " + TrimDiagnostic(primaryResult.Error));
                    // Each GPU runtime that failed both runs is passed to InvalidateRuntime before
                    // the next runtime is tried.
                    InvalidateRuntime(runtime);
                }
            }

            // The CPU stage runs only when nothing has succeeded yet and either FallBackToCpu is
            // set or "cpu" was requested.
            if (successfulResult is null &&
                (_options.FallBackToCpu || requestedDevice.Equals("cpu", StringComparison.OrdinalIgnoreCase)))
            {
                IReadOnlyList<PythonRuntime> cpuRuntimes = Array.Empty<PythonRuntime>();
                try
                {
                    cpuRuntimes = await ResolveRuntimeCandidatesAsync(requireCpu: true, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    attempts.Add("CPU-Erkennung: " + TrimDiagnostic(ex.Message));
                }

                foreach (PythonRuntime cpuRuntime in cpuRuntimes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The device is forced to "cpu" even when the resolved runtime came from an
                    // accelerated candidate.
                    PythonRuntime runtime = cpuRuntime with { Device = "cpu" };
                    // The folder number counts failures recorded so far, GPU failures included.
                    // After two failed GPU runtimes the first CPU folder is "cpu-03".
                    string cpuWorkDirectory = Path.Combine(workDirectory, $"cpu-{attempts.Count + 1:00}");
                    Directory.CreateDirectory(cpuWorkDirectory);
                    ProcessResult fallbackResult = await RunDemucsAsync(track.FilePath, cpuWorkDirectory, runtime,
                        cancellationToken).ConfigureAwait(false);
                    // The CPU run passes no segment, so the model's own segment length is used.
                    AppendStemExecutionLog(track, runtime, "CPU-Fallback", null, fallbackResult);
                    if (fallbackResult.Success)
                    {
                        successfulResult = fallbackResult;
                        successfulRuntime = runtime;
                        break;
                    }

                    attempts.Add(runtime.Description + ": " + TrimDiagnostic(fallbackResult.Error));
                }
            }

            if (successfulResult is null || successfulRuntime is null)
            {
                // The exception lists every failed attempt joined with " | " and ends with the
                // path of the full execution log.
                string failure = attempts.Count == 0 ? "Es wurde kein ausführbarer Demucs-Lauf gestartet." : string.Join(" | ", attempts);
                throw new InvalidOperationException("Demucs konnte den Titel mit keiner kompatiblen Laufzeit trennen. " + failure +
                    " · Vollständige Diagnose: " + GetStemExecutionLogPath());
            }

            LastRuntimeDescription = successfulRuntime.Description;
            // Only the runtime that actually produced the stems is written to the runtime log.
            AppendRuntimeLog("VERWENDET: " + successfulRuntime.Description);

            // The whole work folder is searched for a folder that contains every stem file, so the
            // script's nested output path and the attempt folder's name need not be known here.
            string? resultDirectory = FindResultDirectory(workDirectory);
            if (resultDirectory is null) throw new InvalidOperationException("Demucs wurde beendet, aber die sechs Stem-Dateien wurden nicht gefunden.");
            foreach (StemKind kind in Enum.GetValues<StemKind>())
            {
                string source = Path.Combine(resultDirectory, GetStemFileName(kind));
                if (!File.Exists(source)) throw new InvalidOperationException($"Der Stem {kind} fehlt in der Demucs-Ausgabe.");
                // Stems are copied rather than moved, because the work folder is deleted in the
                // finally block anyway.
                File.Copy(source, Path.Combine(cacheDirectory, GetStemFileName(kind)), overwrite: true);
            }
            // The result is read back from the cache folder, so the returned paths point into the
            // cache and not into the deleted work folder.
            return GetCachedStemFiles(cacheDirectory);
        }
        finally
        {
            // This overload removes the entry only when it still maps to this call's source, so a
            // newer separation of the same track that replaced it stays registered.
            _activeSeparations.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(track.Id, linkedCts));
            // The work folder is deleted on success, failure and cancellation alike.
            TryDeleteDirectory(workDirectory);
        }
    }

    /// <summary>
    /// Cancels only the separation currently registered for the track id and does nothing when none
    /// is running. The running call observes this through its linked token and stops at its next
    /// cancellation check.
    /// </summary>
    public void CancelSeparation(Guid trackId)
    {
        if (_activeSeparations.TryGetValue(trackId, out CancellationTokenSource? cts))
        {
            try { cts.Cancel(); } catch { /* best effort */ }
        }
    }

    // DJ-Play-Runner: lädt das Modell mit get_model, trennt mit apply_model und schreibt jede
    // Quelle als <Ausgabe>/<Modell>/<Titel>/<quelle>.wav (16 Bit PCM). Argumente: Eingabe,
    // Ausgabeordner, Modell, Gerät, Segmentlänge in Sekunden (leer = Modellvorgabe), Sparmodus.
    private const string DemucsRunnerScript = @"import os
import sys
import types

input_path, output_dir, model_name, device_name, segment_text, low_memory_text = sys.argv[1:7]
low_memory = low_memory_text == '1'

dora_module = types.ModuleType('dora')
dora_log_module = types.ModuleType('dora.log')
dora_log_module.fatal = lambda message: (_ for _ in ()).throw(RuntimeError(str(message)))
dora_log_module.bold = lambda message: str(message)
dora_module.log = dora_log_module
sys.modules.setdefault('dora', dora_module)
sys.modules.setdefault('dora.log', dora_log_module)

omegaconf_module = types.ModuleType('omegaconf')
class _OmegaConf:
    @staticmethod
    def to_container(value, resolve=False):
        return value
omegaconf_module.OmegaConf = _OmegaConf
sys.modules.setdefault('omegaconf', omegaconf_module)

def _unused_optional_dependency(*args, **kwargs):
    raise RuntimeError('Dieser optionale Demucs-Pfad wird von htdemucs_6s nicht verwendet')

julius_module = types.ModuleType('julius')
julius_module.resample_frac = _unused_optional_dependency
sys.modules.setdefault('julius', julius_module)

openunmix_module = types.ModuleType('openunmix')
openunmix_filtering_module = types.ModuleType('openunmix.filtering')
openunmix_filtering_module.wiener = _unused_optional_dependency
openunmix_module.filtering = openunmix_filtering_module
sys.modules.setdefault('openunmix', openunmix_module)
sys.modules.setdefault('openunmix.filtering', openunmix_filtering_module)

import torch
import torchaudio
from demucs.apply import apply_model
from demucs.pretrained import get_model

if device_name == 'directml':
    import torch_directml
    device = torch_directml.device()
else:
    device = torch.device(device_name)

model = get_model(model_name)
model.eval()
wav, rate = torchaudio.load(input_path)
if rate != model.samplerate:
    wav = torchaudio.functional.resample(wav, rate, model.samplerate)
if wav.shape[0] < model.audio_channels:
    wav = wav.repeat(model.audio_channels, 1)[:model.audio_channels]
wav = wav[:model.audio_channels]

# Wie die Demucs-Kommandozeile: Normalisierung über die Mittelspur.
reference = wav.mean(0)
mean = reference.mean()
std = reference.std() + 1e-8
mix = ((wav - mean) / std)[None]
segment = float(segment_text) if segment_text else None
with torch.no_grad():
    sources = apply_model(model, mix, device=device, shifts=1, split=True,
                          overlap=0.1 if low_memory else 0.25, progress=False, segment=segment)[0]
sources = (sources * std + mean).cpu()
if low_memory and device_name == 'cuda':
    torch.cuda.empty_cache()

track_name = os.path.splitext(os.path.basename(input_path))[0]
target = os.path.join(output_dir, model_name, track_name)
os.makedirs(target, exist_ok=True)
for name, source in zip(model.sources, sources):
    torchaudio.save(os.path.join(target, name + '.wav'), source.clamp(-1.0, 1.0), model.samplerate,
                    encoding='PCM_S', bits_per_sample=16)
print('ZALREDOR_STEMS=' + target, flush=True)";

    /// <summary>
    /// Runs the Demucs runner in the runtime's interpreter with its device; the model weights are
    /// cached under ModelCacheDirectory (TORCH_HOME). Only cancellation is thrown.
    /// </summary>
    private Task<ProcessResult> RunDemucsAsync(string inputPath, string outputDirectory, PythonRuntime runtime,
        CancellationToken cancellationToken, double? segmentSeconds = null, bool lowMemoryMode = false)
    {
        // The candidate's prefix arguments come first, then -c with the script and six positional
        // values that match sys.argv[1:7]. The segment is formatted with the invariant culture:
        // 3.9 becomes "3.9", and null becomes "", which the script reads as None.
        var arguments = new List<string>(runtime.Candidate.PrefixArguments)
        {
            "-c", DemucsRunnerScript, inputPath, outputDirectory, _options.Model, runtime.Device,
            segmentSeconds?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            lowMemoryMode ? "1" : "0"
        };
        // TORCH_HOME points torch at ModelCacheDirectory, so downloaded model weights persist
        // across runs and work folders.
        var environment = new Dictionary<string, string> { ["TORCH_HOME"] = _options.ModelCacheDirectory };
        // No timeout is applied; a long separation ends only through the process itself or the
        // cancellation token.
        return RunProcessAsync(runtime.Candidate.Executable, arguments, outputDirectory, environment,
            Timeout.InfiniteTimeSpan, cancellationToken);
    }

    /// <summary>
    /// Null keeps the model's own segment (htdemucs allows at most 7.8 s); cards under 6 GiB get
    /// shorter segments, and unknown memory keeps the default.
    /// </summary>
    private static double? GetPreferredCudaSegmentSeconds(PythonRuntime runtime)
    {
        // Cards of 6 GiB or more, unknown memory (0 or less) and runtimes without CUDA keep the
        // model default by returning null.
        long memory = runtime.TotalVideoMemoryBytes;
        if (!runtime.CudaReady || memory <= 0 || memory >= 6 * OneGibibyte) return null;
        // For example, 4.5 GiB gives 6.0 s and 3 GiB gives 4.0 s.
        return memory >= 4 * OneGibibyte ? 6.0 : 4.0;
    }

    /// <summary>
    /// True only for CUDA runtimes with known memory below 4 GiB; such cards also run with the
    /// smaller overlap of 0.1 in the script.
    /// </summary>
    private static bool IsLowMemoryCudaRuntime(PythonRuntime runtime)
        => runtime.CudaReady && runtime.TotalVideoMemoryBytes > 0 && runtime.TotalVideoMemoryBytes < 4 * OneGibibyte;

    private static bool ShouldRetryCudaInReducedMemoryMode(string error)
    {
        // The error text is lower-cased before matching, so "CUDA out of memory" matches the "out
        // of memory" pattern regardless of its casing.
        string text = error.ToLowerInvariant();
        return text.Contains("out of memory") || text.Contains("outofmemoryerror") ||
               text.Contains("cublas_status_alloc_failed") || text.Contains("not enough memory") ||
               text.Contains("cudnn_status_not_enough_workspace");
    }

    /// <summary>
    /// Halves the segment that failed (the model default 7.8 s when none was set), never below 2 s.
    /// </summary>
    private static double GetReducedCudaSegmentSeconds(double? preferredSegmentSeconds)
        => Math.Max(2.0, Math.Round((preferredSegmentSeconds ?? 7.8) / 2, 1));

    private void AppendStemExecutionLog(TrackMetadata track, PythonRuntime runtime, string mode, double? segmentSeconds, ProcessResult result)
    {
        // Null segments are logged as "Modell"; other values keep at most one decimal, so 3.9 is
        // logged as "3.9 s".
        string segment = segmentSeconds is null ? "Modell" : segmentSeconds.Value.ToString("0.#") + " s";
        string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {(result.Success ? "OK" : "FEHLER")} | {mode} | Segment={segment} | " +
                       $"Exitcode={result.ExitCode?.ToString() ?? "-"} | Titel={track.Artist} - {track.Title} | Datei={track.FilePath} | {runtime.Description}";
        if (!result.Success)
        {
            // The failed process's error text goes on the lines after the summary, so each failure
            // can be diagnosed from the log alone.
            entry += Environment.NewLine + result.Error.Trim();
        }
        AppendLogFile(GetStemExecutionLogPath(), entry);
    }

    /// <summary>
    /// Both the separation error message and each execution entry refer to this file in the log
    /// directory.
    /// </summary>
    private string GetStemExecutionLogPath() => Path.Combine(GetLogDirectory(), "StemExecution.log");

    /// <summary>
    /// Every entry is prefixed with the local time, the same format the execution log uses.
    /// </summary>
    private void AppendRuntimeLog(string message)
        => AppendLogFile(Path.Combine(GetLogDirectory(), "StemRuntime.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}");

    /// <summary>
    /// The first folder at or below workDirectory that holds all six stem files.
    /// </summary>
    private static string? FindResultDirectory(string workDirectory)
        => new[] { workDirectory }
            .Concat(Directory.EnumerateDirectories(workDirectory, "*", SearchOption.AllDirectories))
            .FirstOrDefault(directory => Enum.GetValues<StemKind>()
                .All(kind => File.Exists(Path.Combine(directory, GetStemFileName(kind)))));

    /// <summary>
    /// Demucs names its sources like the StemKind values in lower case, e.g. "vocals.wav".
    /// </summary>
    internal static string GetStemFileName(StemKind kind) => kind.ToString().ToLowerInvariant() + ".wav";

    /// <summary>
    /// Only the stems whose files exist, so a partial cache yields fewer than six.
    /// </summary>
    private static IReadOnlyList<StemFile> GetCachedStemFiles(string directory)
        => Enum.GetValues<StemKind>()
            .Select(kind => new StemFile(kind, Path.Combine(directory, GetStemFileName(kind))))
            .Where(stem => File.Exists(stem.FilePath))
            .ToArray();
}
