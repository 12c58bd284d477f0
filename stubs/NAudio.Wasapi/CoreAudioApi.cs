// Stand-in for NAudio.Wasapi 2.2.1 (Windows Core Audio device enumeration): one always-present
// render endpoint with a 48 kHz stereo float mix format. Only the members that ZalreDor's
// AudioEngine and AudioDeviceService call exist here.
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All
}

public enum Role
{
    Console,
    Multimedia,
    Communications
}

[Flags]
public enum DeviceState
{
    Active = 0x00000001,
    Disabled = 0x00000002,
    NotPresent = 0x00000004,
    Unplugged = 0x00000008,
    All = 0x0000000F
}

public enum AudioClientShareMode
{
    Shared,
    Exclusive
}

/// <summary>
/// Lists the single stand-in render endpoint; capture has no endpoints.
/// </summary>
public class MMDeviceEnumerator : IDisposable
{
    /// <summary>
    /// ID of the one stand-in output device.
    /// </summary>
    internal const string NullOutputId = "{0.0.0.00000000}.{null-output}";
    private const int ElementNotFound = unchecked((int)0x80070490);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        if (dataFlow == DataFlow.Capture)
            throw new COMException("Kein Aufnahmegerät vorhanden.", ElementNotFound);
        return new MMDevice();
    }

    public MMDevice GetDevice(string id)
    {
        if (!string.Equals(id, NullOutputId, StringComparison.Ordinal))
            throw new COMException("Gerät nicht gefunden: " + id, ElementNotFound);
        return new MMDevice();
    }

    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        var devices = new List<MMDevice>();
        if (dataFlow != DataFlow.Capture && dwStateMask.HasFlag(DeviceState.Active))
            devices.Add(new MMDevice());
        return new MMDeviceCollection(devices);
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// The devices an enumeration found.
/// </summary>
public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> _devices;

    internal MMDeviceCollection(List<MMDevice> devices)
    {
        _devices = devices;
    }

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// The stand-in render endpoint.
/// </summary>
public class MMDevice : IDisposable
{
    internal MMDevice()
    {
    }

    public string ID => MMDeviceEnumerator.NullOutputId;
    public string FriendlyName => "Null-Ausgabe (ohne Soundkarte)";
    public AudioClient AudioClient { get; } = new();

    public void Dispose()
    {
    }
}

/// <summary>
/// Reports the shared-mode mix format of the stand-in endpoint.
/// </summary>
public class AudioClient : IDisposable
{
    internal AudioClient()
    {
    }

    public WaveFormat MixFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);

    public void Dispose()
    {
    }
}
