/*
 * Shows one session's play-history entries in a grid and lets the public flag of each entry be
 * toggled. Entries are read from the logger by session id when the window loads and again after
 * every toggle, and each one is wrapped in a ReviewRow of display strings. The summary counts all
 * entries and the public ones. A toggle writes through SetPublicStatusAsync and then reloads, so
 * the grid shows what the logger returns rather than the raw checkbox state.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ZalreDor.Core.Models;
using ZalreDor.Recording;

namespace ZalreDor.App;

/// <summary>
/// Lists the play history of one session and lets single entries be hidden from or returned to
/// the public (GEMA) lists. Hiding appends a correction to the journal; nothing is rewritten.
/// </summary>
public partial class SessionReviewWindow : Window
{
    private readonly PlayHistoryLogger _logger;
    private readonly Guid _sessionId;
    private readonly string _directory;

    public SessionReviewWindow(PlayHistoryLogger logger, Guid sessionId, string directory, SessionEventInfo? eventInfo)
    {
        InitializeComponent();
        _logger = logger;
        _sessionId = sessionId;
        _directory = directory;
        // Without event info the header falls back to the session id. With it, the header shows
        // the event name and the date as dd.MM.yyyy, and appends " · venue" only when the venue is
        // not blank.
        EventText.Text = eventInfo is null
            ? $"Session {sessionId}"
            : $"{eventInfo.EventName} · {eventInfo.EventDate:dd.MM.yyyy}{(string.IsNullOrWhiteSpace(eventInfo.Venue) ? string.Empty : " · " + eventInfo.Venue)}";
        DirectoryText.Text = directory;
    }

    /// <summary>
    /// The async void form is what the event handler requires, and read failures are caught inside
    /// LoadEntriesAsync.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e) => await LoadEntriesAsync();

    private async Task LoadEntriesAsync()
    {
        try
        {
            var entries = await _logger.ReadEntriesAsync(_sessionId);
            EntryGrid.ItemsSource = entries.Select(entry => new ReviewRow(entry)).ToList();
            // entries.Count is the collection's own count, while Count(predicate) is the LINQ
            // filter over the public entries. For example, 12 entries with 9 public ones give "12
            // Einträge · 9 öffentlich".
            SummaryText.Text = $"{entries.Count} Einträge · {entries.Count(entry => entry.IsPublic)} öffentlich";
        }
        catch (Exception ex)
        {
            // On failure the grid keeps its previous items, and only the summary text reports the
            // error.
            SummaryText.Text = "Die Play-History konnte nicht gelesen werden: " + ex.Message;
        }
    }

    private async void Public_Click(object sender, RoutedEventArgs e)
    {
        // The entry comes from the checkbox's DataContext, and a click from any other sender is
        // ignored.
        if (sender is not System.Windows.Controls.CheckBox { DataContext: ReviewRow row } checkBox)
        {
            return;
        }

        try
        {
            // The new state is the checkbox's IsChecked after the click, and an indeterminate
            // (null) state counts as not public.
            await _logger.SetPublicStatusAsync(_sessionId, row.EntryId, checkBox.IsChecked == true);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Der Eintrag konnte nicht geändert werden.\n\n" + ex.Message, "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // The reload runs after both success and failure, so a checkbox whose change was not saved
        // returns to the stored value once the read succeeds.
        await LoadEntriesAsync();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // A folder that no longer exists is skipped without a message. UseShellExecute lets the
        // shell open the directory with its default handler instead of trying to start it as a
        // program.
        if (Directory.Exists(_directory))
        {
            Process.Start(new ProcessStartInfo(_directory) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// An immutable snapshot of one entry, so any change only appears after a full reload.
    /// </summary>
    private sealed class ReviewRow
    {
        public ReviewRow(PlayHistoryEntry entry)
        {
            EntryId = entry.EntryId;
            IsPublic = entry.IsPublic;
            // The start time is converted to local time and shown as a time of day, and the
            // audible duration is shown as minutes:seconds.
            Started = entry.StartedAt.ToLocalTime().ToString("HH:mm:ss");
            Artist = entry.Artist;
            Title = entry.Title;
            Audible = entry.AudibleDuration.ToString(@"mm\:ss");
            Use = entry.Use.ToString();
            // A null deck shows "—", and a missing correction note leaves an empty cell.
            Deck = entry.Deck?.ToString() ?? "—";
            Note = entry.CorrectionNote ?? string.Empty;
        }

        public Guid EntryId { get; }
        public bool IsPublic { get; }
        public string Started { get; }
        public string Artist { get; }
        public string Title { get; }
        public string Audible { get; }
        public string Use { get; }
        public string Deck { get; }
        public string Note { get; }
    }
}
