using ZalreDor.Core.Models;

namespace ZalreDor.Analysis;

/// <summary>分析結果。</summary>
/// <param name="Bpm">BPM。検出失敗時は null。</param>
/// <param name="Key">キー表記。未検出時 null。</param>
/// <param name="Lufs">統合ラウドネス (LUFS)。未計測時 null。</param>
/// <param name="TruePeak">トゥルーピーク (dBFS)。未計測時 null。</param>
/// <param name="Cues">自動推定したキューマーカー。</param>
/// <param name="Energy">エネルギー指標。</param>
/// <param name="VocalShare">ボーカル含有率。</param>
public sealed record AnalysisResult(
    double? Bpm,
    string? Key,
    double? Lufs,
    double? TruePeak,
    IReadOnlyList<CueMarker> Cues,
    double Energy,
    double VocalShare);
