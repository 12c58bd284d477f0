/*
 * Immutable record pairing a stem kind with the path of its file, compared by value.
 */
namespace ZalreDor.Core.Models;

public sealed record StemFile(StemKind Kind, string FilePath);
