/*
 * Runs a two-device WASAPI mixer. Both decks, the remix overlay and the drum bridge feed a master
 * mixer, which is read through a recording provider by the master output. Both decks' headphone
 * feeds and the preview feed a separate monitor mixer. StartAsync builds the sources and then the
 * outputs, ConfigureOutputsAsync rebuilds the outputs on new devices, and StopAsync tears both
 * down. When an output stops unexpectedly, a background loop retries opening the devices, and a
 * lifecycle version lets a later restart or stop abandon that loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalreDor.Audio.Engine;

public sealed class AudioEngine : IAudioEngine, IAsyncDisposable
{
    /// <summary>
    /// Serializes start, stop, reconfiguration, recording control and each recovery attempt; the
    /// stop handler also reads engine state under it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Every source, both mixers and both devices share this 48 kHz stereo 32-bit float format,
    /// which SampleRate and Channels report.
    /// </summary>
    private readonly WaveFormat _mixFormat = WaveFormat.CreateIeeeFloatWaveFormat(48_000, 2);
    /// <summary>
    /// Taken without waiting, so at most one RecoverOutputsAsync loop runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _outputRecoveryGate = new(1, 1);
    private WasapiOut? _masterOutput;
    private WasapiOut? _headphonesOutput;
    private MixingSampleProvider? _masterMixer;
    private MixingSampleProvider? _headphonesMixer;
    private MasterMixRecordingProvider? _masterRecordingProvider;
    private DeckInputProvider? _deckA;
    private DeckInputProvider? _deckB;
    private PreviewInputProvider? _preview;
    private RemixOverlayInputProvider? _remixOverlay;
    private DrumBridgeInputProvider? _drumBridge;
    private string? _masterDeviceId;
    private string? _headphonesDeviceId;
    /// <summary>
    /// Replaced at each new lifecycle so a pending recovery delay is cancelled; null after stop,
    /// which makes the stop handler ignore events.
    /// </summary>
    private CancellationTokenSource? _outputRecoveryCts;
    /// <summary>
    /// True only while StopOutputDevicesCore runs; stop notifications seen in that window are not
    /// treated as failures.
    /// </summary>
    private bool _outputStopIntentional;
    private bool _outputRecovering;
    /// <summary>
    /// Incremented on every start, reconfiguration and stop; a recovery loop that captured an older
    /// value ends itself.
    /// </summary>
    private int _outputLifecycleVersion;
    public bool IsRunning { get; private set; }
    public int SampleRate => _mixFormat.SampleRate;
    public int Channels => _mixFormat.Channels;
    public string? MasterDeviceId => _masterDeviceId;
    public string? HeadphonesDeviceId => _headphonesDeviceId;

    public bool IsMasterRecording => _masterRecordingProvider?.IsRecording == true;
    public string? MasterRecordingPath => _masterRecordingProvider?.CurrentFilePath;
    public Exception? MasterRecordingError => _masterRecordingProvider?.LastError;
    public bool IsRemixClipPlaying => _remixOverlay?.IsPlaying == true;
    public bool IsDrumBridgePlaying => _drumBridge?.IsPlaying == true;
    public TimeSpan DrumBridgeSourcePosition => _drumBridge?.SourcePosition ?? TimeSpan.Zero;
    /// <summary>
    /// Read under _gate because the recovery loop changes this flag from another thread.
    /// </summary>
    public bool IsOutputRecovering { get { lock (_gate) return _outputRecovering; } }

    public event Action<string>? OutputStatusChanged;

    /// <summary>
    /// Does nothing if already running. Sources are created before the outputs because
    /// StartOutputsCore wires their providers into the mixers. If opening the outputs throws,
    /// IsRunning stays false and the exception reaches the caller.
    /// </summary>
    public ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (IsRunning)
                return ValueTask.CompletedTask;
            cancellationToken.ThrowIfCancellationRequested();
            _deckA = new DeckInputProvider(_mixFormat);
            _deckB = new DeckInputProvider(_mixFormat);
            _preview = new PreviewInputProvider(_mixFormat);
            _remixOverlay = new RemixOverlayInputProvider(_mixFormat);
            _drumBridge = new DrumBridgeInputProvider(_mixFormat);
            BeginNewOutputLifecycleCore();
            StartOutputsCore(_masterDeviceId, _headphonesDeviceId);
            IsRunning = true;
            // Centres the crossfader, so both decks start at about 0.707 gain.
            SetCrossfader(0);
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Blank ids are stored as null. A null master id later resolves to the default multimedia
    /// device, while a null headphones id means no monitor output is opened. When not running, the
    /// ids are only stored for the next start.
    /// </summary>
    public ValueTask ConfigureOutputsAsync(string? masterDeviceId, string? headphonesDeviceId, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Rebuilding the outputs stops and discards the recording provider, so switching
            // devices is refused while recording.
            if (IsMasterRecording)
                throw new InvalidOperationException("Während einer laufenden Session-Aufnahme können die Ausgabegeräte nicht gewechselt werden.");

            _masterDeviceId = string.IsNullOrWhiteSpace(masterDeviceId) ? null : masterDeviceId;
            _headphonesDeviceId = string.IsNullOrWhiteSpace(headphonesDeviceId) ? null : headphonesDeviceId;

            if (IsRunning)
            {
                // Bumping the lifecycle first cancels any recovery loop, so it cannot reopen the
                // devices being replaced.
                BeginNewOutputLifecycleCore();
                StopOutputsCore();
                StartOutputsCore(_masterDeviceId, _headphonesDeviceId);
            }
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// GetDeck throws until the engine is started. Normalization gain is clamped to 0..4, and the
    /// load runs on the caller's thread before the completed task is returned.
    /// </summary>
    public Task LoadDeckAsync(DeckId deck, TrackMetadata track, double normalizationGain = 1, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        GetDeck(deck).Load(track.FilePath, Math.Clamp(normalizationGain, 0, 4));
        return Task.CompletedTask;
    }

    public Task LoadDeckStemsAsync(DeckId deck, StemPlaybackSet stemSet, double normalizationGain = 1, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        GetDeck(deck).Load(stemSet, Math.Clamp(normalizationGain, 0, 4));
        return Task.CompletedTask;
    }

    public void Play(DeckId deck) => GetDeck(deck).Play();
    public void Pause(DeckId deck) => GetDeck(deck).Pause();
    public void Cue(DeckId deck) => GetDeck(deck).CueToStart();
    public void Seek(DeckId deck, TimeSpan position) => GetDeck(deck).Seek(position);

    public bool IsPlaying(DeckId deck) => GetDeck(deck).IsPlaying;
    public TimeSpan GetPosition(DeckId deck) => GetDeck(deck).Position;
    public TimeSpan GetDuration(DeckId deck) => GetDeck(deck).Duration;
    public double GetDeckMasterGain(DeckId deck) => GetDeck(deck).EffectiveMasterGain;
    public double GetDeckSignalPeak(DeckId deck) => GetDeck(deck).LastMasterPeak;

    /// <summary>
    /// Only starting a clip throws when stopped; the pause, resume and stop calls below are
    /// null-conditional no-ops then.
    /// </summary>
    public Task PlayRemixClipAsync(
        string filePath,
        TimeSpan start,
        TimeSpan duration,
        double gain = 0.5,
        CancellationToken cancellationToken = default)
    {
        if (!IsRunning || _remixOverlay is null)
            throw new InvalidOperationException("Die Audio-Engine ist noch nicht gestartet.");

        return _remixOverlay.PlayAsync(filePath, start, duration, gain, cancellationToken);
    }

    public void PauseRemixClip() => _remixOverlay?.Pause();
    public void ResumeRemixClip() => _remixOverlay?.Resume();
    public void StopRemixClip() => _remixOverlay?.Stop();

    /// <summary>
    /// Same pattern as the remix clip: starting throws when stopped, while the control calls below
    /// do nothing.
    /// </summary>
    public void StartDrumBridge(string drumStemPath, TimeSpan start, TimeSpan duration, double speedRatio, double gain = 0)
    {
        if (!IsRunning || _drumBridge is null)
            throw new InvalidOperationException("Die Audio-Engine ist noch nicht gestartet.");

        _drumBridge.Start(drumStemPath, start, duration, speedRatio, gain);
    }

    public void SetDrumBridgeSpeedRatio(double speedRatio) => _drumBridge?.SetSpeedRatio(speedRatio);
    public void SetDrumBridgeGain(double gain) => _drumBridge?.SetGain(gain);
    public void PauseDrumBridge() => _drumBridge?.Pause();
    public void ResumeDrumBridge() => _drumBridge?.Resume();
    public void StopDrumBridge() => _drumBridge?.Stop();

    /// <summary>
    /// The token goes to the analysis itself rather than to Task.Run, so the analysis always starts
    /// and handles cancellation itself.
    /// </summary>
    public Task<bool> HasUsableDrumSectionAsync(string drumStemPath, TimeSpan start, TimeSpan duration, CancellationToken cancellationToken = default)
        => Task.Run(() => DrumBridgeInputProvider.HasUsableSection(drumStemPath, start, duration, cancellationToken), CancellationToken.None);

    public Task<TimeSpan?> FindDrumHitAsync(string drumStemPath, TimeSpan start, TimeSpan duration, bool requireEnergyRise, CancellationToken cancellationToken = default)
        => Task.Run(() => DrumBridgeInputProvider.FindFirstTransient(drumStemPath, start, duration, requireEnergyRise, cancellationToken), CancellationToken.None);

    /// <summary>
    /// The recording provider exists only between a successful output start and the next stop or
    /// reconfiguration, because it wraps the master mixer being played.
    /// </summary>
    public void StartMasterRecording(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        lock (_gate)
        {
            if (!IsRunning || _masterRecordingProvider is null)
                throw new InvalidOperationException("Die Audio-Engine ist noch nicht gestartet.");

            _masterRecordingProvider.Start(filePath);
        }
    }

    public void StopMasterRecording()
    {
        lock (_gate)
            _masterRecordingProvider?.Stop();
    }

    public Task LoadPreviewAsync(TrackMetadata track, double normalizationGain = 1, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        GetPreview().Load(track.FilePath, Math.Clamp(normalizationGain, 0, 4));
        return Task.CompletedTask;
    }

    public void PlayPreview() => GetPreview().Play();
    public void PausePreview() => GetPreview().Pause();
    public void CuePreview() => GetPreview().CueToStart();
    public void SeekPreview(TimeSpan position) => GetPreview().Seek(position);
    /// <summary>
    /// Unlike the preview commands, these properties return false or zero when stopped instead of
    /// throwing.
    /// </summary>
    public bool IsPreviewPlaying => IsRunning && _preview?.IsPlaying == true;
    public TimeSpan PreviewPosition => IsRunning ? _preview?.Position ?? TimeSpan.Zero : TimeSpan.Zero;
    public TimeSpan PreviewDuration => IsRunning ? _preview?.Duration ?? TimeSpan.Zero : TimeSpan.Zero;

    /// <summary>
    /// User gain is limited to 0..2 and tempo to plus or minus 16 percent.
    /// </summary>
    public void SetDeckGain(DeckId deck, double gain) => GetDeck(deck).UserGain = Math.Clamp(gain, 0, 2);
    public void SetTempoPercent(DeckId deck, double percent) => GetDeck(deck).TempoPercent = Math.Clamp(percent, -16, 16);
    public double GetTempoPercent(DeckId deck) => GetDeck(deck).TempoPercent;
    public void SetKeyLock(DeckId deck, bool enabled) => GetDeck(deck).KeyLockEnabled = enabled;
    public bool GetKeyLock(DeckId deck) => GetDeck(deck).KeyLockEnabled;

    public void SetDeckEq(DeckId deck, double lowDb, double midDb, double highDb)
        => GetDeck(deck).SetEq(lowDb, midDb, highDb);

    public void SetDeckAutoEq(DeckId deck, AutoEqProfile profile, bool enabled, double transitionSeconds)
        => GetDeck(deck).SetAutoEq(profile, enabled, transitionSeconds);

    public void SetStemGain(DeckId deck, StemKind kind, double gain)
        => GetDeck(deck).SetStemGain(kind, gain);

    public double GetStemGain(DeckId deck, StemKind kind)
        => GetDeck(deck).GetStemGain(kind);

    public bool HasStemPlayback(DeckId deck)
        => GetDeck(deck).HasStems;

    public void SetHeadphonesCue(DeckId deck, bool enabled) => GetDeck(deck).HeadphonesCueEnabled = enabled;
    public bool GetHeadphonesCue(DeckId deck) => GetDeck(deck).HeadphonesCueEnabled;

    /// <summary>
    /// The same clamped gain goes to both decks and the preview, the only sources with headphone
    /// feeds. The call is silently ignored when stopped.
    /// </summary>
    public void SetHeadphonesGain(double gain)
    {
        if (_deckA is not null) _deckA.HeadphonesGain = Math.Clamp(gain, 0, 2);
        if (_deckB is not null) _deckB.HeadphonesGain = Math.Clamp(gain, 0, 2);
        if (_preview is not null) _preview.HeadphonesGain = Math.Clamp(gain, 0, 2);
    }

    /// <summary>
    /// Equal-power curve: -1..1 maps to an angle of 0..π/2, with deck A taking cos and deck B
    /// taking sin, so their squares sum to 1. Example: -1 gives A=1 and B=0. An input of 0.5 gives
    /// an angle of 3π/8, so A≈0.383 and B≈0.924.
    /// </summary>
    public void SetCrossfader(double value)
    {
        value = Math.Clamp(value, -1, 1);
        double angle = (value + 1) * Math.PI / 4;
        if (_deckA is not null) _deckA.CrossfadeGain = Math.Cos(angle);
        if (_deckB is not null) _deckB.CrossfadeGain = Math.Sin(angle);
    }

    /// <summary>
    /// The lifecycle ends before the devices close, so a running recovery loop sees a new version
    /// and a cancelled token. Stopping the outputs also stops any master recording. Calling this
    /// again when already stopped only bumps the version.
    /// </summary>
    public ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EndOutputLifecycleCore();
            StopOutputsCore();
            _deckA?.Dispose();
            _deckB?.Dispose();
            _preview?.Dispose();
            _remixOverlay?.Dispose();
            _drumBridge?.Dispose();
            _deckA = null; _deckB = null; _preview = null; _remixOverlay = null; _drumBridge = null;
            IsRunning = false;
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A loop from the previous lifecycle either fails its version check or is cancelled mid-delay.
    /// The recovering flag is reset here because that loop's finally clears it only when the
    /// versions still match.
    /// </summary>
    private void BeginNewOutputLifecycleCore()
    {
        _outputRecoveryCts?.Cancel();
        _outputRecoveryCts?.Dispose();
        _outputRecoveryCts = new CancellationTokenSource();
        _outputLifecycleVersion++;
        _outputRecovering = false;
    }

    /// <summary>
    /// Leaves the token null instead of replacing it, which makes later stop events return early.
    /// </summary>
    private void EndOutputLifecycleCore()
    {
        _outputRecoveryCts?.Cancel();
        _outputRecoveryCts?.Dispose();
        _outputRecoveryCts = null;
        _outputLifecycleVersion++;
        _outputRecovering = false;
    }

    /// <summary>
    /// Fresh mixers are built on every start. ReadFully makes them return full buffers of silence
    /// when inputs are empty, so the devices keep pulling samples while nothing plays.
    /// </summary>
    private void StartOutputsCore(string? masterDeviceId, string? headphonesDeviceId)
    {
        if (_deckA is null || _deckB is null || _preview is null || _remixOverlay is null || _drumBridge is null)
            throw new InvalidOperationException("Audioquellen wurden nicht initialisiert.");

        _masterMixer = new MixingSampleProvider(_mixFormat) { ReadFully = true };
        _masterMixer.AddMixerInput(_deckA.MasterProvider);
        _masterMixer.AddMixerInput(_deckB.MasterProvider);
        _masterMixer.AddMixerInput(_remixOverlay.Provider);
        _masterMixer.AddMixerInput(_drumBridge.Provider);

        _headphonesMixer = new MixingSampleProvider(_mixFormat) { ReadFully = true };
        _headphonesMixer.AddMixerInput(_deckA.HeadphonesProvider);
        _headphonesMixer.AddMixerInput(_deckB.HeadphonesProvider);
        _headphonesMixer.AddMixerInput(_preview.Provider);
        // The master device reads this wrapper, not the mixer, so recording sees exactly the
        // samples sent to the master.
        _masterRecordingProvider = new MasterMixRecordingProvider(_masterMixer);
        try
        {
            // On first start the resolved ids are stored, and a monitor failure is not tolerated.
            StartOutputDevicesCore(masterDeviceId, headphonesDeviceId, updateStoredDeviceIds: true, tolerateHeadphonesFailure: false);
        }
        catch
        {
            // Rolls back the devices and mixers so a failed start leaves no half-built outputs.
            StopOutputDevicesCore();
            _masterMixer = null;
            _headphonesMixer = null;
            _masterRecordingProvider = null;
            throw;
        }
    }

    /// <summary>
    /// Closes any existing devices first, then opens the master and then the monitor. A device that
    /// fails during Init or Play is cleared from its field, unhooked and disposed before the
    /// exception is rethrown.
    /// </summary>
    private void StartOutputDevicesCore(string? masterDeviceId, string? headphonesDeviceId, bool updateStoredDeviceIds, bool tolerateHeadphonesFailure)
    {
        if (_masterRecordingProvider is null || _headphonesMixer is null)
            throw new InvalidOperationException("Die Audiomischer wurden nicht initialisiert.");

        StopOutputDevicesCore();
        using var enumerator = new MMDeviceEnumerator();
        // An unknown or failing id falls back to the default multimedia render device.
        using var master = ResolveDevice(enumerator, masterDeviceId, Role.Multimedia);
        var masterOutput = new WasapiOut(master, AudioClientShareMode.Shared, useEventSync: true, latency: 120);
        masterOutput.PlaybackStopped += Output_PlaybackStopped;
        try
        {
            _masterOutput = masterOutput;
            masterOutput.Init(_masterRecordingProvider);
            masterOutput.Play();
            // Recovery passes false, so a fallback device opened during a retry does not overwrite
            // the stored id.
            if (updateStoredDeviceIds)
                _masterDeviceId = master.ID;
        }
        catch
        {
            _masterOutput = null;
            masterOutput.PlaybackStopped -= Output_PlaybackStopped;
            masterOutput.Dispose();
            throw;
        }

        // No monitor id means only the master plays; on first start any stored monitor id is
        // cleared too.
        if (string.IsNullOrWhiteSpace(headphonesDeviceId))
        {
            if (updateStoredDeviceIds)
                _headphonesDeviceId = null;
            return;
        }

        // During recovery, a failure resolving or opening the monitor is logged and swallowed
        // while the master keeps playing. On first start the same failure propagates to
        // StartOutputsCore, which tears everything down.
        try
        {
            // Without a usable id, the monitor falls back to the default communications render
            // device.
            using var cue = ResolveDevice(enumerator, headphonesDeviceId, Role.Communications);
            var headphonesOutput = new WasapiOut(cue, AudioClientShareMode.Shared, useEventSync: true, latency: 120);
            headphonesOutput.PlaybackStopped += Output_PlaybackStopped;
            try
            {
                _headphonesOutput = headphonesOutput;
                headphonesOutput.Init(_headphonesMixer);
                headphonesOutput.Play();
                if (updateStoredDeviceIds)
                    _headphonesDeviceId = cue.ID;
            }
            catch
            {
                _headphonesOutput = null;
                headphonesOutput.PlaybackStopped -= Output_PlaybackStopped;
                headphonesOutput.Dispose();
                throw;
            }
        }
        catch (Exception exception) when (tolerateHeadphonesFailure)
        {
            // Der Master bleibt während einer Session aktiv.
            AudioOutputRecoveryLog.Report("MONITOR-AUSGANG VORÜBERGEHEND NICHT VERFÜGBAR", "Monitor", exception);
        }
    }

    /// <summary>
    /// Handles stops from both devices. Events are dropped after stop, during an intentional stop,
    /// or when the sender is no longer the current master or monitor instance. The version and
    /// token are captured under the lock, so the recovery works only for this lifecycle.
    /// </summary>
    private void Output_PlaybackStopped(object? sender, StoppedEventArgs e)
    {
        int lifecycleVersion;
        CancellationToken cancellationToken;
        string outputName;
        lock (_gate)
        {
            if (!IsRunning || _outputStopIntentional || _outputRecoveryCts is null)
                return;

            if (ReferenceEquals(sender, _masterOutput))
                outputName = "Master";
            else if (ReferenceEquals(sender, _headphonesOutput))
                outputName = "Monitor";
            else
                return;

            lifecycleVersion = _outputLifecycleVersion;
            cancellationToken = _outputRecoveryCts.Token;
        }

        // Not awaited, so the device's stop callback returns at once and recovery runs outside the
        // lock.
        _ = RecoverOutputsAsync(lifecycleVersion, outputName, e.Exception, cancellationToken);
    }

    private async Task RecoverOutputsAsync(int lifecycleVersion, string failedOutput, Exception? cause, CancellationToken cancellationToken)
    {
        if (!await _outputRecoveryGate.WaitAsync(0).ConfigureAwait(false))
            return; // Eine laufende Prüfschleife übernimmt die gemeldete Trennung ebenfalls.

        try
        {
            lock (_gate)
            {
                // Checked again after taking the gate, because a restart or stop may have happened
                // since the event.
                if (!IsRunning || lifecycleVersion != _outputLifecycleVersion)
                    return;
                _outputRecovering = true;
            }

            AudioOutputRecoveryLog.Report("AUSGABE UNTERBROCHEN", failedOutput, cause);
            RaiseOutputStatus("Audioausgang " + failedOutput + " wurde unterbrochen · DJ-Play stellt die Ausgabe automatisch wieder her …");

            int attempt = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                attempt++;
                if (attempt > 1)
                {
                    // The first attempt runs at once, then waits grow by 250 ms: attempt 2 waits
                    // 250 ms and attempt 4 waits 250 + 2×250 = 750 ms. From attempt 9 on, the wait
                    // stays at 2000 ms. There is no attempt limit.
                    int delayMilliseconds = Math.Min(2_000, 250 + ((attempt - 2) * 250));
                    // Cancellation during this delay throws OperationCanceledException, which ends
                    // the loop through the catch below.
                    await Task.Delay(TimeSpan.FromMilliseconds(delayMilliseconds), cancellationToken).ConfigureAwait(false);
                }

                Exception? lastRecoveryFailure = null;
                bool recovered = false;
                lock (_gate)
                {
                    if (!IsRunning || lifecycleVersion != _outputLifecycleVersion || cancellationToken.IsCancellationRequested)
                        break;
                    try
                    {
                        // Both devices are reopened from the stored ids, not just the failed one,
                        // and a monitor failure alone still counts as recovered.
                        StartOutputDevicesCore(_masterDeviceId, _headphonesDeviceId, updateStoredDeviceIds: false, tolerateHeadphonesFailure: true);
                        recovered = true;
                    }
                    catch (Exception exception)
                    {
                        lastRecoveryFailure = exception;
                        // Closes a half-opened master so the next attempt starts with no devices.
                        StopOutputDevicesCore();
                    }
                }

                if (recovered)
                {
                    AudioOutputRecoveryLog.Report("AUSGABE WIEDERHERGESTELLT", failedOutput, cause, attempt);
                    RaiseOutputStatus(attempt == 1
                        ? "Audioausgabe automatisch wiederhergestellt."
                        : $"Audioausgabe nach {attempt} Versuchen automatisch wiederhergestellt.");
                    return;
                }

                AudioOutputRecoveryLog.Report("WIEDERHERSTELLUNG NOCH NICHT MÖGLICH", failedOutput, lastRecoveryFailure, attempt);
            }
        }
        catch (OperationCanceledException)
        {
            // Die Sitzung wurde bewusst beendet.
        }
        finally
        {
            lock (_gate)
            {
                // Only the current lifecycle clears its flag; a newer lifecycle has already reset
                // it.
                if (lifecycleVersion == _outputLifecycleVersion)
                    _outputRecovering = false;
            }
            _outputRecoveryGate.Release();
        }
    }

    /// <summary>
    /// Runs on the recovery thread, outside _gate. Subscriber exceptions are swallowed so they
    /// cannot end the recovery loop.
    /// </summary>
    private void RaiseOutputStatus(string message)
    {
        try { OutputStatusChanged?.Invoke(message); }
        catch { }
    }

    /// <summary>
    /// Any exception for the stored id falls back to the default render endpoint for the given
    /// role; an exception from the default lookup itself propagates.
    /// </summary>
    private static MMDevice ResolveDevice(MMDeviceEnumerator enumerator, string? deviceId, Role fallbackRole)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try { return enumerator.GetDevice(deviceId); }
            catch { /* Ein fehlendes Ausgabegerät darf den Start nicht blockieren. */ }
        }

        return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, fallbackRole);
    }

    /// <summary>
    /// The monitor closes before the master. Each handler is detached before Stop so a device's own
    /// stop notice cannot start recovery. Stop and Dispose errors are ignored so one failing device
    /// does not block teardown.
    /// </summary>
    private void StopOutputDevicesCore()
    {
        _outputStopIntentional = true;
        try
        {
            if (_headphonesOutput is not null)
            {
                _headphonesOutput.PlaybackStopped -= Output_PlaybackStopped;
                try { _headphonesOutput.Stop(); } catch { }
                try { _headphonesOutput.Dispose(); } catch { }
                _headphonesOutput = null;
            }

            if (_masterOutput is not null)
            {
                _masterOutput.PlaybackStopped -= Output_PlaybackStopped;
                try { _masterOutput.Stop(); } catch { }
                try { _masterOutput.Dispose(); } catch { }
                _masterOutput = null;
            }
        }
        finally
        {
            _outputStopIntentional = false;
        }
    }

    /// <summary>
    /// Stops the recording before closing the master that pulls samples through it, then drops the
    /// mixers so the next start builds new ones.
    /// </summary>
    private void StopOutputsCore()
    {
        _masterRecordingProvider?.Stop();
        StopOutputDevicesCore();
        _masterMixer = null; _headphonesMixer = null; _masterRecordingProvider = null;
    }

    private PreviewInputProvider GetPreview()
    {
        if (!IsRunning)
            throw new InvalidOperationException("Die Audio-Engine ist noch nicht gestartet.");
        return _preview!;
    }

    /// <summary>
    /// Any value other than A selects deck B.
    /// </summary>
    private DeckInputProvider GetDeck(DeckId deck)
    {
        if (!IsRunning)
            throw new InvalidOperationException("Die Audio-Engine ist noch nicht gestartet.");
        return deck == DeckId.A ? _deckA! : _deckB!;
    }

    /// <summary>
    /// Performs the same teardown as StopAsync, with no cancellation token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
