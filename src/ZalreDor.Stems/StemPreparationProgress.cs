/*
 * Carries a stage text and an optional percentage of stem-preparation progress.
 */
namespace ZalreDor.Stems;

public sealed record StemPreparationProgress(
    string Stage,
    double? Percent = null);
