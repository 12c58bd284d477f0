/*
 * Works out how one library row looks from its analysis state, its error text, whether it is
 * loaded in Monitor C and whether it has normalization data. The result is a status label, a
 * tooltip and three brushes, picked in a fixed priority order each time Appearance is read. All
 * rows share one set of frozen static brushes, so no row creates its own. RaiseAppearanceChanged
 * tells bindings to re-read the five status properties. Two small static helpers format durations
 * and turn start and end type names into display text.
 */
using ZalreDor.Analysis;
using ZalreDor.Audio;
using ZalreDor.Core.Contracts;
using ZalreDor.Core.Models;
using ZalreDor.Decks;
using ZalreDor.Library;
using ZalreDor.Mixer;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZalreDor.App;

public partial class MainWindow : Window
{
    public sealed partial class LibraryRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Each state gets three colours: a status dot, the text foreground and the row background.
        /// All are built once for the type and shared by every row.
        /// </summary>
        private static readonly System.Windows.Media.Brush NotAnalyzedDot = FrozenBrush(127, 138, 150);
        private static readonly System.Windows.Media.Brush NotAnalyzedForeground = FrozenBrush(137, 151, 168);
        private static readonly System.Windows.Media.Brush NotAnalyzedBackground = FrozenBrush(11, 16, 24);
        private static readonly System.Windows.Media.Brush AnalyzedDot = FrozenBrush(255, 255, 255);
        private static readonly System.Windows.Media.Brush AnalyzedForeground = FrozenBrush(241, 245, 249);
        private static readonly System.Windows.Media.Brush AnalyzedBackground = FrozenBrush(17, 25, 35);
        private static readonly System.Windows.Media.Brush NormalizedDot = FrozenBrush(142, 240, 166);
        private static readonly System.Windows.Media.Brush NormalizedForeground = FrozenBrush(189, 247, 200);
        private static readonly System.Windows.Media.Brush NormalizedBackground = FrozenBrush(16, 37, 26);
        private static readonly System.Windows.Media.Brush ErrorDot = FrozenBrush(255, 119, 119);
        private static readonly System.Windows.Media.Brush ErrorForeground = FrozenBrush(255, 192, 192);
        private static readonly System.Windows.Media.Brush ErrorBackground = FrozenBrush(50, 21, 22);
        private static readonly System.Windows.Media.Brush MonitorDot = FrozenBrush(105, 223, 255);
        private static readonly System.Windows.Media.Brush MonitorForeground = FrozenBrush(200, 244, 255);
        private static readonly System.Windows.Media.Brush MonitorBackground = FrozenBrush(18, 48, 71);

        /// <summary>
        /// The branches are checked in order: error, then Monitor C, then normalized, then
        /// analyzed, then not analyzed. For example, a Ready row with normalization data that is
        /// also loaded in Monitor C shows "Monitor C", not "Normalisiert".
        /// </summary>
        private (string Text, string ToolTip, System.Windows.Media.Brush Dot, System.Windows.Media.Brush Foreground, System.Windows.Media.Brush Background) Appearance
        {
            get
            {
                // Error wins over every other state, and a non-empty error text alone is enough to
                // show it, even when the state is not Failed.
                if (_analysisState == AnalysisState.Failed || !string.IsNullOrWhiteSpace(_error))
                {
                    // A Failed state with blank error text still gets a generic message, so the
                    // tooltip never ends after "Fehler: ".
                    var detail = string.IsNullOrWhiteSpace(_error) ? "Analysefehler" : _error;
                    return ("⚠ Fehler", "Fehler: " + detail, ErrorDot, ErrorForeground, ErrorBackground);
                }
                if (_isMonitorCLoaded)
                    return ("Monitor C", "In Monitor C geladen", MonitorDot, MonitorForeground, MonitorBackground);
                // "Normalisiert" needs a Ready state plus normalization data; without that data the
                // row falls through to the next branch.
                if (_analysisState == AnalysisState.Ready && _hasNormalizationData)
                    return ("Normalisiert", "Analysiert; Lautheitskorrektur für die Wiedergabe ist verfügbar", NormalizedDot, NormalizedForeground, NormalizedBackground);
                if (_analysisState == AnalysisState.Ready)
                    return ("Analysiert", "Analysiert", AnalyzedDot, AnalyzedForeground, AnalyzedBackground);
                // This branch catches every state other than Ready, as long as it has no error
                // text and is not loaded in Monitor C.
                return ("Nicht analysiert", "Noch nicht oder noch nicht vollständig analysiert", NotAnalyzedDot, NotAnalyzedForeground, NotAnalyzedBackground);
            }
        }

        /// <summary>
        /// All five notifications are raised together, because a change to any field Appearance
        /// reads can change the label, the tooltip and all three brushes at once.
        /// </summary>
        private void RaiseAppearanceChanged()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(State)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusToolTip)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusBrush)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ForegroundBrush)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(BackgroundBrush)));
        }

        private static System.Windows.Media.Brush FrozenBrush(byte red, byte green, byte blue)
        {
            // FromRgb sets alpha to 255, so every status colour is fully opaque.
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(red, green, blue));
            // A frozen brush cannot be changed and can be used from any thread, which lets the
            // static instances be shared across all rows.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Null, zero or negative durations show a dash. Under one hour the format is minutes and
        /// seconds, so 95 seconds gives "1:35". From one hour up the hours are added, so 3725
        /// seconds gives "1:02:05".
        /// </summary>
        private static string FriendlyDuration(TimeSpan? duration)
            => duration is null || duration.Value <= TimeSpan.Zero ? "—" : duration.Value.TotalHours >= 1 ? duration.Value.ToString(@"h\:mm\:ss") : duration.Value.ToString(@"m\:ss");

        /// <summary>
        /// Known start and end names get spaced or German labels, for example "FadeOut" becomes
        /// "Fade Out". Any other value shows its own ToString text, and a dash appears only when
        /// that text is null.
        /// </summary>
        private static string Friendly(object value) => value.ToString() switch { "SoftStart" => "Soft Start", "PowerStart" => "Power Start", "BeatStart" => "Beat Start", "AtmosphericStart" => "Atmosphärisch", "SoftEnd" => "Soft End", "QuickEnd" => "Quick End", "HardEnd" => "Hard End", "FadeOut" => "Fade Out", _ => value.ToString() ?? "—" };
    }
}
