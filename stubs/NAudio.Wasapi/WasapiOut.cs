// Stand-in for NAudio.Wasapi 2.2.1's WasapiOut and MediaFoundationReader. WasapiOut is a null
// output: it pulls its provider on its own thread at real-time pace in latency-sized blocks and
// drops the samples. Media Foundation is Windows-only, so MediaFoundationReader always refuses.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// Null output paced like a sound card; Stop ends the thread and raises PlaybackStopped.
/// </summary>
public class WasapiOut : IWavePlayer
{
    private readonly object _gate = new();
    private readonly int _latencyMilliseconds;
    private IWaveProvider? _source;
    private Thread? _thread;
    private volatile PlaybackState _playbackState = PlaybackState.Stopped;

    /// <summary>
    /// The device, share mode and event-sync arguments are ignored, and latency only sets the block
    /// size and pacing, whereas NAudio's WasapiOut opens the device's audio client with them.
    /// </summary>
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
    {
        _latencyMilliseconds = Math.Max(1, latency);
    }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public PlaybackState PlaybackState => _playbackState;
    public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? throw new InvalidOperationException("Init wurde nicht aufgerufen.");
    /// <summary>
    /// Volume is only stored and changes nothing here, unlike NAudio, where it changes the output
    /// level.
    /// </summary>
    public float Volume { get; set; } = 1f;

    public void Init(IWaveProvider waveProvider)
    {
        _source = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_source is null)
                throw new InvalidOperationException("Init wurde nicht aufgerufen.");
            if (_playbackState == PlaybackState.Stopped)
            {
                _playbackState = PlaybackState.Playing;
                _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WasapiOut stand-in" };
                _thread.Start();
            }
            else
            {
                _playbackState = PlaybackState.Playing;
            }
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_playbackState == PlaybackState.Playing)
                _playbackState = PlaybackState.Paused;
        }
    }

    public void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            _playbackState = PlaybackState.Stopped;
            thread = _thread;
            _thread = null;
        }

        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join();
    }

    private void PlaybackThread()
    {
        var source = _source!;
        var format = source.WaveFormat;
        var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 1000 * _latencyMilliseconds / format.BlockAlign * format.BlockAlign)];
        var blockTicks = TimeSpan.FromMilliseconds(_latencyMilliseconds).Ticks;
        var clock = Stopwatch.StartNew();
        long due = 0;
        Exception? error = null;
        try
        {
            while (_playbackState != PlaybackState.Stopped)
            {
                if (_playbackState == PlaybackState.Playing && source.Read(buffer, 0, buffer.Length) == 0)
                {
                    _playbackState = PlaybackState.Stopped;
                    break;
                }

                // Like a device buffer that ran dry, time lost to a late pull is not made up.
                due = Math.Max(due + blockTicks, clock.Elapsed.Ticks);

                var wait = TimeSpan.FromTicks(due - clock.Elapsed.Ticks);
                if (wait > TimeSpan.Zero)
                    Thread.Sleep(wait);
            }
        }
        catch (Exception ex)
        {
            error = ex;
            _playbackState = PlaybackState.Stopped;
        }

        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        Stop();
    }
}

/// <summary>
/// Media Foundation decoding; not available without Windows.
/// </summary>
public class MediaFoundationReader : WaveStream
{
    public MediaFoundationReader(string file)
    {
        throw new NotSupportedException("Media Foundation ist nur unter Windows verfügbar: " + file);
    }

    public override WaveFormat WaveFormat => throw new NotSupportedException();
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
