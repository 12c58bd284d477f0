/*
 * Turns a track's metadata into display strings for one library grid row, with "—" standing in for
 * a missing BPM, key or genre. Rows are created only through From. Afterwards SetMonitorCLoaded
 * changes the Monitor C flag and calls RaiseAppearanceChanged only when the value actually
 * differs.
 */
using System.ComponentModel;
using ZalreDor.Core.Models;

namespace ZalreDor.App;

public partial class MainWindow
{
    /// <summary>
    /// One library grid row: a read-only view of a track, plus the Monitor C flag, which is the
    /// only value that changes on an existing row.
    /// </summary>
    public sealed partial class LibraryRow
    {
        private readonly AnalysisState _analysisState;
        private readonly string? _error;
        private readonly bool _hasNormalizationData;
        private bool _isMonitorCLoaded;

        private LibraryRow(TrackMetadata track, bool monitorCLoaded)
        {
            Id = track.Id;
            Artist = track.Artist;
            Title = track.Title;
            // The pattern "is > 0" matches only a non-null positive value, so a null, zero or
            // negative BPM shows "—". A BPM of 128 becomes "128.0", with the decimal separator of
            // the current culture.
            Bpm = track.Bpm is > 0 ? track.Bpm.Value.ToString("0.0") : "—";
            Key = string.IsNullOrWhiteSpace(track.MusicalKey) ? "—" : track.MusicalKey;
            Genre = string.IsNullOrWhiteSpace(track.Genre) ? "—" : track.Genre;
            Duration = FriendlyDuration(track.Duration);
            Start = Friendly(track.StartType);
            End = Friendly(track.EndType);
            _analysisState = track.AnalysisState;
            _error = track.Error;
            // Playback normalisation needs the measured integrated loudness.
            _hasNormalizationData = track.IntegratedLufs is not null;
            _isMonitorCLoaded = monitorCLoaded;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Guid Id { get; }
        public string Artist { get; }
        public string Title { get; }
        public string Bpm { get; }
        public string Key { get; }
        public string Genre { get; }
        public string Duration { get; }
        public string Start { get; }
        public string End { get; }
        /// <summary>
        /// These five properties are computed from Appearance on every read rather than stored, so
        /// they follow the current Monitor C flag whenever a binding reads them again.
        /// </summary>
        public string State => Appearance.Text;
        public string StatusToolTip => Appearance.ToolTip;
        public System.Windows.Media.Brush StatusBrush => Appearance.Dot;
        public System.Windows.Media.Brush ForegroundBrush => Appearance.Foreground;
        public System.Windows.Media.Brush BackgroundBrush => Appearance.Background;

        public static LibraryRow From(TrackMetadata track, bool monitorCLoaded) => new(track, monitorCLoaded);

        public void SetMonitorCLoaded(bool loaded)
        {
            // An unchanged value returns early, so repeated calls with the same flag never reach
            // RaiseAppearanceChanged.
            if (_isMonitorCLoaded == loaded)
            {
                return;
            }

            _isMonitorCLoaded = loaded;
            RaiseAppearanceChanged();
        }
    }
}
