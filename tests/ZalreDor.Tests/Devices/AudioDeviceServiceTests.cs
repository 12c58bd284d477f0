/*
 * Expects exactly one active output device, stereo at 48 kHz and marked as the default.
 */
using ZalreDor.Devices;

namespace ZalreDor.Tests.Devices;

public sealed class AudioDeviceServiceTests
{
    [Fact]
    public void Lists_the_active_output_device_with_its_mix_format_as_default()
    {
        var device = Assert.Single(new AudioDeviceService().GetOutputDevices());

        Assert.False(string.IsNullOrWhiteSpace(device.Id));
        Assert.False(string.IsNullOrWhiteSpace(device.Name));
        Assert.Equal((2, 48_000, true), (device.Channels, device.SampleRate, device.IsDefault));
    }
}
