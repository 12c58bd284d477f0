/*
 * Immutable snapshot of which acceleration backends are detected versus ready, plus CPU fallback
 * readiness and a description.
 */
namespace ZalreDor.Stems;

public sealed record StemAccelerationStatus(
    bool CudaLegacyReady,
    bool CudaModernReady,
    bool AmdDirectMlReady,
    bool CudaLegacyDetected,
    bool CudaModernDetected,
    bool AmdDirectMlDetected,
    bool IntelDetected,
    bool CpuFallbackReady,
    string Description);
