/*
 * Lists active playback endpoints through NAudio's Core Audio API, describing each by ID, friendly
 * name, mix-format channel count and sample rate, and whether it is the default multimedia output.
 * Errors reading the default endpoint or a mix format are swallowed, so listing still succeeds.
 */
using System;
using System.Collections.Generic;
using ZalreDor.Core.Contracts;
using NAudio.CoreAudioApi;

namespace ZalreDor.Devices;

public sealed class AudioDeviceService : IAudioDeviceService
{
    public IReadOnlyList<ZalreDor.Core.Models.AudioDeviceDescriptor> GetOutputDevices()
    {
        var devices = new List<ZalreDor.Core.Models.AudioDeviceDescriptor>();
        using var enumerator = new MMDeviceEnumerator();
        var defaultDeviceId = (string?)null;

        // If no default endpoint can be read, the ID stays null and no device is flagged as
        // default.
        try
        {
            using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            defaultDeviceId = defaultDevice.ID;
        }
        catch
        {
        }

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Each endpoint and the audio client made for it are COM objects, released once listed.
            using var endpoint = device;
            // Fallbacks kept when the mix format cannot be read; otherwise values are clamped to
            // at least 1.
            var channelCount = 2;
            var sampleRate = 48000;
            try
            {
                using var audioClient = device.AudioClient;
                var wave = audioClient.MixFormat;
                channelCount = Math.Max(1, wave.Channels);
                sampleRate = Math.Max(1, wave.SampleRate);
            }
            catch
            {
            }

            // The default flag compares IDs ignoring case.
            devices.Add(new ZalreDor.Core.Models.AudioDeviceDescriptor(
                device.ID,
                device.FriendlyName,
                channelCount,
                sampleRate,
                string.Equals(device.ID, defaultDeviceId, StringComparison.OrdinalIgnoreCase)));
        }

        return devices;
    }
}
