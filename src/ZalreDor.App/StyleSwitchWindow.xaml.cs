/*
 * Asks the user how the music style should change and returns the answer as a StyleSwitchOptions
 * record in Options. The constructor fills the target and strength combos with value and label
 * pairs. Start_Click reads the selections, requires a genre only for the Genre target, and closes
 * the dialog through DialogResult.
 */
using ZalreDor.Core.Models;

namespace ZalreDor.App;

/// <summary>
/// Carries the dialog's result: the kind of change, how strongly to apply it, an optional genre and
/// two checkbox flags.
/// </summary>
public sealed record StyleSwitchOptions(
    StyleTarget Target,
    TransitionStrength Strength,
    string? TargetGenre,
    bool PlayHook,
    bool PreferWishes);

public partial class StyleSwitchWindow
{
    /// <summary>
    /// Assigned only by Start_Click once the genre check passes.
    /// </summary>
    public StyleSwitchOptions Options { get; private set; }

    public StyleSwitchWindow()
    {
        InitializeComponent();
        TargetCombo.ItemsSource = new[]
        {
            new Choice<StyleTarget>(StyleTarget.HigherTempo, "Tempo deutlich erhöhen"),
            new Choice<StyleTarget>(StyleTarget.LowerTempo, "Tempo reduzieren"),
            new Choice<StyleTarget>(StyleTarget.MoreEnergy, "Mehr Energie"),
            new Choice<StyleTarget>(StyleTarget.Calmer, "Ruhiger werden"),
            new Choice<StyleTarget>(StyleTarget.MoreVocals, "Mehr Gesang"),
            new Choice<StyleTarget>(StyleTarget.LessVocals, "Weniger Gesang"),
            new Choice<StyleTarget>(StyleTarget.MoreGuitars, "Mehr Gitarren / Rock"),
            new Choice<StyleTarget>(StyleTarget.MoreElectronic, "Elektronischer"),
            new Choice<StyleTarget>(StyleTarget.Modern, "Moderner"),
            new Choice<StyleTarget>(StyleTarget.Classic, "Klassischer"),
            new Choice<StyleTarget>(StyleTarget.Genre, "Gezielter Genrewechsel"),
            new Choice<StyleTarget>(StyleTarget.Surprise, "Überraschungswechsel")
        };
        StrengthCombo.ItemsSource = new[]
        {
            new Choice<TransitionStrength>(TransitionStrength.Gentle, "Sanft"),
            new Choice<TransitionStrength>(TransitionStrength.Noticeable, "Merkbar"),
            new Choice<TransitionStrength>(TransitionStrength.Clear, "Deutlich"),
            new Choice<TransitionStrength>(TransitionStrength.Radical, "Radikal")
        };
    }

    private void Start_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With nothing selected, the target defaults to a higher tempo and the strength to
        // Clear, because the combos start empty.
        var target = (TargetCombo.SelectedItem as Choice<StyleTarget>)?.Value ?? StyleTarget.HigherTempo;
        // The genre is trimmed and kept whenever it is filled in, even when the target is not
        // Genre; blank text becomes null.
        var genre = string.IsNullOrWhiteSpace(GenreText.Text) ? null : GenreText.Text.Trim();
        if (target == StyleTarget.Genre && string.IsNullOrWhiteSpace(genre))
        {
            System.Windows.MessageBox.Show(this, "Bitte das gewünschte Zielgenre eintragen.", "DJ-Play 4.0", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        Options = new StyleSwitchOptions(
            target,
            (StrengthCombo.SelectedItem as Choice<TransitionStrength>)?.Value ?? TransitionStrength.Clear,
            genre,
            HookCheckBox.IsChecked == true,
            PreferWishCheckBox.IsChecked == true);
        DialogResult = true;
    }

    /// <summary>
    /// Pairs an enum value with its German display label; Start_Click casts SelectedItem back to
    /// this type to read Value.
    /// </summary>
    private sealed record Choice<T>(T Value, string Label);
}
