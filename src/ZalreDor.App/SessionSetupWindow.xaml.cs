/*
 * Collects the details of a DJ session in a modal dialog and, on confirmation, packs them into a
 * SessionEventInfo that the caller reads from SessionInfo. The constructor pre-fills today's date,
 * the current time as the start and six hours later as the end. Start_Click checks the name and
 * times, moves an end time past midnight onto the next day, and sets DialogResult so the dialog
 * closes.
 */
using System.Windows;
using ZalreDor.Core.Models;

namespace ZalreDor.App;

public partial class SessionSetupWindow : Window
{
    /// <summary>
    /// Stays null unless Start_Click passes every check.
    /// </summary>
    public SessionEventInfo? SessionInfo { get; private set; }

    public SessionSetupWindow()
    {
        InitializeComponent();
        EventDatePicker.SelectedDate = DateTime.Today;
        StartTimeText.Text = DateTime.Now.ToString("HH:mm");
        EndTimeText.Text = DateTime.Now.AddHours(6).ToString("HH:mm");
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        var eventName = EventNameText.Text.Trim();
        if (string.IsNullOrWhiteSpace(eventName))
        {
            MessageBox.Show(this, "Bitte einen Veranstaltungsnamen eintragen.", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A cleared date picker falls back to today's date.
        var eventDate = EventDatePicker.SelectedDate ?? DateTime.Today;
        if (!TryParseTime(StartTimeText.Text, out var startTime))
        {
            MessageBox.Show(this, "Der Beginn muss im Format HH:mm angegeben werden.", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DateTimeOffset? endTime = null;
        if (!string.IsNullOrWhiteSpace(EndTimeText.Text))
        {
            if (!TryParseTime(EndTimeText.Text, out var endClock))
            {
                MessageBox.Show(this, "Das Ende muss im Format HH:mm angegeben werden.", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var end = eventDate.Date.Add(endClock);
            // An end at or before the start counts as the next day: start 22:00 and end 03:00 on
            // the 5th give an end of 03:00 on the 6th; an equal start and end give a 24-hour
            // session.
            if (endClock <= startTime)
            {
                end = end.AddDays(1);
            }

            endTime = new DateTimeOffset(end);
        }

        SessionInfo = new SessionEventInfo(
            eventName,
            new DateTimeOffset(eventDate.Date),
            EmptyToNull(VenueText.Text),
            EmptyToNull(OrganizerText.Text),
            EmptyToNull(DjNameText.Text),
            EmptyToNull(GemaNumberText.Text),
            new DateTimeOffset(eventDate.Date.Add(startTime)),
            endTime,
            EmptyToNull(NotesText.Text));
        DialogResult = true;
    }

    /// <summary>
    /// Accepts one- or two-digit hours with two-digit minutes, so 9:05 and 09:05 parse but 9:5 does
    /// not.
    /// </summary>
    private static bool TryParseTime(string value, out TimeSpan time)
        => TimeSpan.TryParseExact(value.Trim(), ["h\\:mm", "hh\\:mm"], System.Globalization.CultureInfo.CurrentCulture, out time);

    /// <summary>
    /// Trims the text and turns a blank field into null.
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
