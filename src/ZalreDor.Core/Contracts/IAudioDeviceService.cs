/*
 * Contract for listing available output audio devices as descriptors.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.Core.Contracts;

public interface IAudioDeviceService
{
    IReadOnlyList<AudioDeviceDescriptor> GetOutputDevices();
}
