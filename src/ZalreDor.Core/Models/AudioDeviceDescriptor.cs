/*
 * Immutable value record for one audio device's identity, channel count, sample rate and default
 * flag.
 */
namespace ZalreDor.Core.Models;

public sealed record AudioDeviceDescriptor(
    string Id,
    string Name,
    int Channels,
    int SampleRate,
    bool IsDefault);
