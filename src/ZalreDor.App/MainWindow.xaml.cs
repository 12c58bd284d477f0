/*
 * Hosts the main DJ window: it builds the audio engine, two deck engines, the session recorder and
 * three dispatcher timers, and wires window and collection events to them. When the window loads,
 * it starts audio, pushes the current slider and checkbox values into the engine and starts the
 * deck timer. It then awaits a graphics compatibility check that was started first and ran in
 * parallel, and afterwards loads folder settings and storage. Closing is intercepted so that
 * ShutdownAsync can cancel background work, save state, end recording or flush history, and
 * dispose resources before the window really closes. Nearly all state lives in instance fields
 * shared across these handlers on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreDor.Analysis;
using ZalreDor.Audio.Engine;
using ZalreDor.Audio.Visualization;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Devices;
using ZalreDor.Intelligence;
using ZalreDor.Library;
using ZalreDor.Mixer;
using ZalreDor.Recording;
using ZalreDor.Remix;
using ZalreDor.Stems;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    public ObservableCollection<LibraryRow> Library { get; } = new();
    private readonly List<TrackMetadata> _tracks = new();
    private readonly object _libraryLiveUpdateSync = new();
    private readonly Dictionary<Guid, TrackMetadata> _pendingLibraryLiveUpdates = new();
    private readonly HashSet<Guid> _removedLibraryTrackIds = new();

    public ObservableCollection<LibraryFolderNode> LibraryFolders { get; } = new();
    private string? _selectedLibraryFolder;
    public ObservableCollection<DeckPlaylistItem> DeckAPlaylist { get; } = new();
    public ObservableCollection<DeckPlaylistItem> DeckBPlaylist { get; } = new();

    /// <summary>
    /// Cancelled only in ShutdownAsync. Its token is passed to the graphics detection in
    /// MainWindow_Loaded, so a cancelled detection makes that handler return early.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// A count of 1 with a maximum of 1 lets only one holder through at a time.
    /// </summary>
    private readonly SemaphoreSlim _stemWarmupGate = new(1, 1);
    private readonly HashSet<Guid> _stemWarmupQueued = new();
    private readonly object _stemWarmupSync = new();
    private readonly object _globalPauseSync = new();
    private TaskCompletionSource<bool> _globalPauseResumeSignal = CreateCompletedPauseSignal();

    private readonly AutomaticTransitionEngine _automaticTransition = new();
    private readonly TransitionPlanner _transitionPlanner = new();
    private readonly RemixClipPlanner _remixClipPlanner = new();
    private bool _stemSeparationEnabled = true;
    private CancellationTokenSource? _deckAStemWarmupCts;
    private CancellationTokenSource? _deckBStemWarmupCts;
    private StemPlaybackSet? _deckAStemSet;
    private StemPlaybackSet? _deckBStemSet;
    private bool _deckAStemSwitchInProgress;
    private bool _deckBStemSwitchInProgress;
    private bool _deckAPlayAfterStemSwitch;
    private bool _deckBPlayAfterStemSwitch;
    private CancellationTokenSource? _aiStemCts;
    private CancellationTokenSource? _stemRuntimeProbeCts;
    private bool _stemRuntimeReady;
    private CancellationTokenSource? _analysisCts;
    private CancellationTokenSource? _coverBackfillCts;
    private Task? _coverBackfillTask;
    private volatile bool _analysisPaused;
    private bool _globalPauseActive;
    private bool _globalPauseDeckAWasPlaying;
    private bool _globalPauseDeckBWasPlaying;
    private bool _globalPausePreviewWasPlaying;
    private bool _globalPauseDrumBridgeWasPlaying;
    private bool _globalPauseRemixWasPlaying;
    private TimeSpan _globalPauseAccumulated;
    private long? _globalPauseStartedTimestamp;
    private bool _positionUpdate;
    private bool _autoAdvanceA;
    private bool _autoAdvanceB;
    private bool _deckAWasPlaying;
    private bool _deckBWasPlaying;
    private bool _tempoUiUpdate;
    private double? _deckANormalizationDb;
    private double? _deckBNormalizationDb;
    /// <summary>
    /// Both decks start with a flat profile. MainWindow_Loaded hands these to the engine together
    /// with the AutoEq checkbox state and _autoEqTransitionSeconds.
    /// </summary>
    private AutoEqProfile _deckAAutoEqProfile = AutoEqProfile.Flat("keine Korrektur erforderlich");
    private AutoEqProfile _deckBAutoEqProfile = AutoEqProfile.Flat("keine Korrektur erforderlich");
    private CancellationTokenSource? _deckAAutoEqCts;
    private CancellationTokenSource? _deckBAutoEqCts;
    private AutoEqStrength _autoEqStrength;
    /// <summary>
    /// Passed as the transition time to SetDeckAutoEq for both decks in MainWindow_Loaded.
    /// </summary>
    private double _autoEqTransitionSeconds = 1.5;
    private double _autoEqMaxCorrectionDb = 3.0;
    private bool _autoEqOnlyProblemTracks = true;
    private bool _aiPlayEnabled;
    private bool _aiPlayBusy;
    private CancellationTokenSource? _aiTransitionCts;
    private volatile bool _aiTransitionRunning;
    private DeckId? _aiPreparedDeck;
    private DeckId _aiNextDeck;
    private Guid? _monitorCTrackId;
    private AutoEqProfileService _autoEqService;
    private bool _eqUiUpdate;
    private double _manualALowDb;
    private double _manualAMidDb;
    private double _manualAHighDb;
    private double _manualBLowDb;
    private double _manualBMidDb;
    private double _manualBHighDb;
    private bool _restoringPlayerState;
    private bool _writeOriginalMp3Tags;
    private CancellationTokenSource? _deckAWaveformCts;
    private CancellationTokenSource? _deckBWaveformCts;
    private TrackAnalysisService _analyzer;
    private TrackRepository _repository;
    private WishRepository _wishRepository;
    private PlayHistoryLogger _playHistoryLogger;
    private PlaybackHistoryTracker _playHistoryTracker;
    private bool _playedTrackingBusy;
    private bool _playHistoryUpdateBusy;
    private bool _recordingFailureHandling;
    private bool _shutdownInProgress;
    private bool _shutdownCompleted;
    private bool _manualStyleTransition;
    private StyleSwitchOptions? _activeAiStyleOptions;
    private TrackMetadata? _activeAiStyleAnchor;
    private int _aiTitlesSinceStyleSwitch;
    private int _automaticStyleSequence;
    private bool _stylePlaylistRefreshRunning;
    private bool _libraryPlaylistRefreshRunning;
    private StyleSwitchOptions? _pendingAutomaticStyleOptions;
    private TrackMetadata? _pendingAutomaticStyleAnchor;
    private DateTimeOffset _deckALastSignalAt = DateTimeOffset.MinValue;
    private DateTimeOffset _deckBLastSignalAt = DateTimeOffset.MinValue;
    private readonly HashSet<Guid> _playedTrackIds = new();
    private readonly List<string> _recentPlayedArtistKeys = new();
    private const int AiPlaylistTargetCount = 12;
    private readonly Dictionary<Guid, TrackWish> _activeWishesByTrackId = new();
    private readonly Dictionary<Guid, double?[]> _hotCuesByTrackId = new();
    private readonly DeckPerformanceState _deckAPerformance = new();
    private readonly DeckPerformanceState _deckBPerformance = new();
    private Guid? _lastCompletedSessionId;
    private string? _lastCompletedSessionDirectory;
    private SessionEventInfo? _lastSessionEventInfo;
    private CancellationTokenSource? _monitorCLoadCts;
    private bool _deckAAiSelected;
    private bool _deckBAiSelected;
    private long _lastWaveformRenderTimestamp;
    private bool _playbackPowerRequestActive;
    private long _lastDiscVisualTimestamp;
    private long _lastDiscSyncTimestamp;
    private double _discVisualAngleA;
    private double _discVisualAngleB;
    private long _lastCrossfaderVisualTimestamp;
    private long _lastTransitionTextTimestamp;
    private bool _transitionCrossfaderUiUpdate;
    private bool _lowPowerGraphicsMode;
    private GraphicsCompatibilityProfile _graphicsProfile = GraphicsCompatibilityProfile.Default;
    /// <summary>
    /// 40 ms gives about 25 frames per second and 100 ms about 10. These match the 0.04 s and 0.1 s
    /// render steps set for the header waveform in ApplyGraphicsCompatibilityProfile.
    /// </summary>
    private const int WaveformFrameIntervalMilliseconds = 40;
    private const int LowPowerWaveformFrameIntervalMilliseconds = 100;
    private const int LowPowerDiscFrameIntervalMilliseconds = 50;
    private const int CrossfaderVisualIntervalMilliseconds = 80;
    private const int TransitionTextIntervalMilliseconds = 100;
    private const int TransitionControlIntervalMilliseconds = 40;
    private const int AutomaticStyleChangeIntervalTitles = 10;
    private const int RecentArtistDiversityWindow = 6;
    private StemCacheService? _stemCache;

    private readonly AudioEngine _audio = new();
    private readonly AudioDeviceService _audioDevices = new();
    private readonly DeckEngine _deckA = new(DeckId.A);
    private readonly DeckEngine _deckB = new(DeckId.B);
    private readonly NormalizationService _normalization = new();
    private readonly WorkFolderService _folders = new();
    private readonly SessionRecorder _recorder;
    private readonly PlayerStateStore _playerStateStore = new();
    private readonly WaveformPeakService _waveformPeakService = new();
    private readonly DispatcherTimer _deckTimer;
    private readonly DispatcherTimer _stateSaveTimer;
    private readonly DispatcherTimer _libraryLiveUpdateTimer;
    private DateTime _lastPeriodicStateSaveUtc = DateTime.MinValue;
    private IReadOnlyList<WaveformStructureMarker> _deckAWaveformStructureMarkers = Array.Empty<WaveformStructureMarker>();
    private IReadOnlyList<WaveformStructureMarker> _deckBWaveformStructureMarkers = Array.Empty<WaveformStructureMarker>();

    /// <summary>
    /// Win32 call from kernel32. SetLastError = true makes a failure code readable through
    /// Marshal.GetLastWin32Error after the call.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState executionState);

    public MainWindow()
    {
        // Must run first so the named XAML controls exist before any handler or timer can touch
        // them.
        InitializeComponent();
        // Assigned here rather than as a field initializer because it needs the _audio instance,
        // and C# field initializers cannot read other instance fields.
        _recorder = new SessionRecorder(_audio);
        _audio.OutputStatusChanged += Audio_OutputStatusChanged;
        // Lets XAML bindings resolve against the public collections on this window, such as
        // Library, the deck playlists and NextTrackRecommendations.
        DataContext = this;

        // Created here but only started in MainWindow_Loaded, after the engine and controls have
        // been initialized.
        _deckTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _deckTimer.Tick += DeckTimer_Tick;

        _stateSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(750) };
        // Works as a one-shot: the tick stops the timer before saving, so each start yields at
        // most one save, 750 ms later. Without the Stop it would save every 750 ms indefinitely.
        _stateSaveTimer.Tick += async (_, _) =>
        {
            _stateSaveTimer.Stop();
            await SavePlayerStateAsync();
        };

        // Starts immediately and calls FlushLibraryLiveUpdates every 250 ms until ShutdownAsync
        // stops it.
        _libraryLiveUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _libraryLiveUpdateTimer.Tick += (_, _) => FlushLibraryLiveUpdates();
        _libraryLiveUpdateTimer.Start();

        // Any change to either playlist, whether an add, remove, move, replace or reset, both
        // schedules a state save and refreshes the recommendations.
        DeckAPlaylist.CollectionChanged += (_, _) =>
        {
            SchedulePlayerStateSave();
            RefreshNextTrackRecommendations();
        };
        DeckBPlaylist.CollectionChanged += (_, _) =>
        {
            SchedulePlayerStateSave();
            RefreshNextTrackRecommendations();
        };

        Loaded += MainWindow_Loaded;
        // Rendering fires once per frame on the UI thread. ShutdownAsync removes this handler
        // first, so no frame work runs while resources are being disposed.
        CompositionTarget.Rendering += DiscRendering;
        Closing += MainWindow_Closing;
    }

    public ObservableCollection<NextTrackRecommendation> NextTrackRecommendations { get; } = new();

    /// <summary>
    /// Posts the message to the UI thread at Background priority and discards the returned
    /// operation. The first check avoids queueing work once shutdown has started.
    /// </summary>
    private void Audio_OutputStatusChanged(string message)
    {
        if (_shutdownInProgress || _shutdownCompleted)
        {
            return;
        }

        _ = Dispatcher.InvokeAsync(() =>
        {
            // Checked again inside the queued callback, because shutdown can begin between the
            // time the callback is queued and the time it runs.
            if (!_shutdownInProgress && !_shutdownCompleted)
            {
                StatusText.Text = message;
            }
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// An async void handler: WPF reads e.Cancel as soon as the handler returns at its first await,
    /// so the cancel must be set before ShutdownAsync is awaited. The sequence is: first close
    /// request → cancel, shut down, then call Close again. The second call finds _shutdownCompleted
    /// set and returns without cancelling, so the window closes.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_shutdownCompleted)
        {
            return;
        }

        e.Cancel = true;

        // A close request that arrives while shutdown is still running is cancelled and otherwise
        // ignored.
        if (_shutdownInProgress)
        {
            return;
        }

        _shutdownInProgress = true;
        // Disabling the window blocks further user input while the asynchronous shutdown runs.
        IsEnabled = false;
        StatusText.Text = _recorder.IsRecording
            ? "Session wird sicher beendet und exportiert …"
            : "DJ-Play wird sicher beendet …";

        try
        {
            await ShutdownAsync();
        }
        catch (Exception ex)
        {
            // A failed shutdown is only reported. The finally block still marks shutdown complete
            // and closes the window.
            _ = MessageBox.Show(
                this,
                "Beim sicheren Beenden ist ein Fehler aufgetreten. Die vorhandenen Journal- und Aufnahmedaten bleiben erhalten.\n\n" + ex.Message,
                "DJ-Play 4.0",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _shutdownCompleted = true;
            _shutdownInProgress = false;
            Close();
        }
    }

    /// <summary>
    /// First stops every source of new work: the per-frame handler, all pending cancellation
    /// sources and the three timers. Only then does it save and end the session. The finally block
    /// runs even if saving or stopping the recording throws, so waiting, unsubscribing and disposal
    /// always happen.
    /// </summary>
    private async Task ShutdownAsync()
    {
        CompositionTarget.Rendering -= DiscRendering;
        _analysisCts?.Cancel();
        _coverBackfillCts?.Cancel();
        _aiTransitionCts?.Cancel();
        _aiStemCts?.Cancel();
        _stemRuntimeProbeCts?.Cancel();
        _deckAStemWarmupCts?.Cancel();
        _deckBStemWarmupCts?.Cancel();
        _deckAWaveformCts?.Cancel();
        _deckBWaveformCts?.Cancel();
        _deckAAutoEqCts?.Cancel();
        _deckBAutoEqCts?.Cancel();
        _monitorCLoadCts?.Cancel();
        _deckTimer.Stop();
        _stateSaveTimer.Stop();
        _libraryLiveUpdateTimer.Stop();

        try
        {
            await SavePlayerStateAsync();

            // A running recording is ended with openReview false. Otherwise only the play history
            // is flushed.
            if (_recorder.IsRecording)
            {
                await StopSessionRecordingAsync(openReview: false);
            }
            else
            {
                await FlushPlayHistoryAsync();
            }
        }
        finally
        {
            // Cancelled once more before the wait. The wait is capped at 2 seconds, and any
            // exception from it, including the timeout from WaitAsync, is swallowed so disposal is
            // never blocked.
            _coverBackfillCts?.Cancel();
            if (_coverBackfillTask is not null)
            {
                try
                {
                    await _coverBackfillTask.WaitAsync(TimeSpan.FromSeconds(2));
                }
                catch
                {
                }
            }

            _coverBackfillCts?.Dispose();
            _coverBackfillCts = null;
            _coverBackfillTask = null;

            // Cancelled only after the cover backfill wait, and before the stem cache and audio
            // engine are disposed.
            _lifetimeCts.Cancel();
            _stemRuntimeProbeCts?.Dispose();
            _stemRuntimeProbeCts = null;
            _deckAStemWarmupCts?.Dispose();
            _deckBStemWarmupCts?.Dispose();
            _deckAWaveformCts?.Dispose();
            _deckBWaveformCts?.Dispose();
            _monitorCLoadCts?.Dispose();
            if (_stemCache is not null)
            {
                // Unsubscribed before DisposeAsync, so no progress callback reaches the window
                // during disposal.
                _stemCache.RuntimeSetupProgressChanged -= StemCache_RuntimeSetupProgressChanged;
                await _stemCache.DisposeAsync();
            }

            ReleasePlaybackPowerRequest();
            // The audio status handler is detached before the engine is disposed. Disposing the
            // audio engine is the last step.
            _audio.OutputStatusChanged -= Audio_OutputStatusChanged;
            await _audio.DisposeAsync();
        }
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Started without awaiting, so detection runs while audio starts and the controls are
        // pushed to the engine. It is awaited further down.
        var graphicsProfileDetectionTask = GraphicsCompatibilityDetector.DetectAsync(_lifetimeCts.Token);
        // Awaited before any Set call, so the slider, EQ, AutoEq and key-lock values go to an
        // engine that has already started.
        await _audio.StartAsync();
        _audio.SetCrossfader(CrossfaderSlider.Value);
        _audio.SetDeckGain(DeckId.A, DeckAGainSlider.Value);
        _audio.SetDeckGain(DeckId.B, DeckBGainSlider.Value);
        ApplyManualEqToDeck(DeckId.A);
        ApplyManualEqToDeck(DeckId.B);
        _audio.SetDeckAutoEq(DeckId.A, _deckAAutoEqProfile, AutoEqCheckBox.IsChecked == true, _autoEqTransitionSeconds);
        _audio.SetDeckAutoEq(DeckId.B, _deckBAutoEqProfile, AutoEqCheckBox.IsChecked == true, _autoEqTransitionSeconds);
        _audio.SetHeadphonesGain(HeadphonesGainSlider.Value);
        _audio.SetKeyLock(DeckId.A, DeckAKeyLock.IsChecked == true);
        _audio.SetKeyLock(DeckId.B, DeckBKeyLock.IsChecked == true);
        ApplyDrumBridgeSelection(showStatus: false);
        UpdateNormalizationDisplay(DeckId.A, null);
        UpdateNormalizationDisplay(DeckId.B, null);
        UpdatePlayedResetButton();
        UpdateHotCueButtons(DeckId.A);
        UpdateHotCueButtons(DeckId.B);
        UpdateLoopButtons(DeckId.A);
        UpdateLoopButtons(DeckId.B);
        // Starts before the graphics profile is known, so deck updates begin even if detection is
        // slow or is cancelled.
        _deckTimer.Start();

        try
        {
            _graphicsProfile = await graphicsProfileDetectionTask;
        }
        catch (OperationCanceledException)
        {
            // A cancellation here comes through _lifetimeCts, so ConfigureStorageAsync and the
            // folder load are skipped.
            return;
        }
        catch
        {
            // Any other failure falls back to the default profile, and startup continues.
            _graphicsProfile = GraphicsCompatibilityProfile.Default;
        }

        ApplyGraphicsCompatibilityProfile(_graphicsProfile);

        await _folders.LoadAsync();
        await ConfigureStorageAsync();
    }

    /// <summary>
    /// Layout rounding, pixel snapping and the bitmap scaling mode are set for every profile. The
    /// status text and tooltip change only in low-power mode. Render step example: low power gives
    /// 0.1 s, otherwise 0.04 s.
    /// </summary>
    private void ApplyGraphicsCompatibilityProfile(GraphicsCompatibilityProfile profile)
    {
        _lowPowerGraphicsMode = profile.LowPowerMode;
        HeaderDeckWaveform.LowPowerMode = profile.LowPowerMode;
        HeaderDeckWaveform.RenderStepSeconds = profile.LowPowerMode ? 0.1 : 0.04;

        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, profile.LowPowerMode
            ? BitmapScalingMode.LowQuality
            : BitmapScalingMode.HighQuality);

        if (profile.LowPowerMode)
        {
            DisableLowPowerVisualEffects(this);
            StatusText.Text =
                "Intel-/Kompatibilitätsmodus aktiv · reduzierte Waveform- und Tellerdarstellung · Audio und Mixer bleiben unverändert.";
            StatusText.ToolTip = profile.Description;
        }
    }

    /// <summary>
    /// Depth-first recursion through the visual tree that clears the Effect on every UIElement it
    /// reaches. Only elements already present in the visual tree when it is called are visited.
    /// </summary>
    private static void DisableLowPowerVisualEffects(DependencyObject root)
    {
        if (root is UIElement element && element.Effect is not null)
        {
            element.Effect = null;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++)
        {
            DisableLowPowerVisualEffects(VisualTreeHelper.GetChild(root, index));
        }
    }
}
