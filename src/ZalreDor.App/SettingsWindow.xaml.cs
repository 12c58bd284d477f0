/*
 * Edits application settings in a modal dialog. The constructor copies the caller's current values
 * into the controls, and once DialogResult is true the caller reads the new values back through
 * the read-only properties, which query the controls live. The work folder is the only value kept
 * in a field; the folder picker updates it, and it is stored as a full path. Slider values are
 * clamped when the dialog opens and mirrored into text labels whenever they change.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ZalreDor.App;

public partial class SettingsWindow : Window
{
    private string _selectedWorkFolder;

    public bool WriteOriginalMp3Tags => WriteOriginalMp3TagsCheckBox.IsChecked == true;

    public bool StemSeparationEnabled => StemSeparationEnabledCheckBox.IsChecked == true;

    public string WorkFolder => _selectedWorkFolder;

    /// <summary>
    /// Returns the Tag of the selected item as text, or Gentle when nothing is selected or the item
    /// has no tag.
    /// </summary>
    public string AutoEqStrength => (AutoEqStrengthCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Gentle";

    public double AutoEqMaxCorrectionDb => AutoEqMaxCorrectionSlider.Value;

    public bool AutoEqOnlyProblemTracks => AutoEqOnlyProblemTracksCheckBox.IsChecked == true;

    public double AutoEqTransitionSeconds => AutoEqTransitionSlider.Value;

    public SettingsWindow(
        bool writeOriginalMp3Tags,
        string workFolder,
        string autoEqStrength,
        double autoEqMaxCorrectionDb,
        bool autoEqOnlyProblemTracks,
        double autoEqTransitionSeconds,
        bool stemSeparationEnabled)
    {
        InitializeComponent();
        WriteOriginalMp3TagsCheckBox.IsChecked = writeOriginalMp3Tags;
        _selectedWorkFolder = Path.GetFullPath(workFolder);
        WorkFolderTextBox.Text = _selectedWorkFolder;
        SelectComboItemByTag(AutoEqStrengthCombo, autoEqStrength);
        // Out-of-range inputs are clamped to the slider ranges, so 7.5 dB shows as 5.0 and 0.2 s
        // shows as 0.5.
        AutoEqMaxCorrectionSlider.Value = Math.Clamp(autoEqMaxCorrectionDb, 1.0, 5.0);
        AutoEqOnlyProblemTracksCheckBox.IsChecked = autoEqOnlyProblemTracks;
        AutoEqTransitionSlider.Value = Math.Clamp(autoEqTransitionSeconds, 0.5, 4.0);
        StemSeparationEnabledCheckBox.IsChecked = stemSeparationEnabled;
        UpdateAutoEqValueTexts();
    }

    private void SelectWorkFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "DJ-Play-Arbeitsordner auswählen",
            InitialDirectory = Directory.Exists(_selectedWorkFolder) ? _selectedWorkFolder : Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        _selectedWorkFolder = Path.GetFullPath(dialog.FolderName);
        WorkFolderTextBox.Text = _selectedWorkFolder;
    }

    private void AutoEqSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateAutoEqValueTexts();
    }

    private void UpdateAutoEqValueTexts()
    {
        // Skips the update while either label is still unassigned, as can happen if a slider
        // raises ValueChanged during InitializeComponent.
        if (AutoEqMaxCorrectionText is null || AutoEqTransitionText is null)
        {
            return;
        }

        // Formats to one decimal place in the current culture, for example 2.5 dB, or 2,5 dB under
        // German settings.
        AutoEqMaxCorrectionText.Text = $"{AutoEqMaxCorrectionSlider.Value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} dB";
        AutoEqTransitionText.Text = $"{AutoEqTransitionSlider.Value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} s";
    }

    private static void SelectComboItemByTag(System.Windows.Controls.ComboBox comboBox, string tag)
    {
        foreach (var item in comboBox.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            // Tags are compared case-insensitively and the first match wins; with no match, the
            // first item is selected.
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }

        comboBox.SelectedIndex = 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_selectedWorkFolder))
        {
            MessageBox.Show("Bitte einen gültigen Arbeitsordner auswählen.", "DJ-Play 4.0", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
