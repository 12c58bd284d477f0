using System.Windows;
using ZalreDor.Core.Models;

namespace ZalreDor.App;

/// <summary>
/// Chooses the master and the headphone (monitor) output. A null master id means the Windows
/// default device; a null headphone id switches the monitor output off.
/// </summary>
public partial class DeviceRoutingWindow : Window
{
    public DeviceRoutingWindow(IReadOnlyList<AudioDeviceDescriptor> devices, string? masterDeviceId, string? headphonesDeviceId)
    {
        InitializeComponent();
        var deviceChoices = devices
            .Select(device => new DeviceChoice(device.Id, device.IsDefault ? device.Name + " (Standard)" : device.Name))
            .ToList();

        MasterCombo.ItemsSource = new[] { new DeviceChoice(null, "Windows-Standardgerät") }.Concat(deviceChoices).ToList();
        HeadphonesCombo.ItemsSource = new[] { new DeviceChoice(null, "Kein Monitor-Ausgang") }.Concat(deviceChoices).ToList();
        MasterCombo.SelectedItem = Find(MasterCombo.ItemsSource, masterDeviceId);
        HeadphonesCombo.SelectedItem = Find(HeadphonesCombo.ItemsSource, headphonesDeviceId);
    }

    public string? SelectedMasterDeviceId { get; private set; }

    public string? SelectedHeadphonesDeviceId { get; private set; }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        SelectedMasterDeviceId = (MasterCombo.SelectedItem as DeviceChoice)?.Id;
        SelectedHeadphonesDeviceId = (HeadphonesCombo.SelectedItem as DeviceChoice)?.Id;
        DialogResult = true;
    }

    /// <summary>
    /// The entry with the given id, or the first entry (default device / no monitor) when the id
    /// is unknown.
    /// </summary>
    private static DeviceChoice Find(System.Collections.IEnumerable choices, string? id)
    {
        var list = choices.Cast<DeviceChoice>().ToList();
        return list.FirstOrDefault(choice => choice.Id is not null && choice.Id == id) ?? list[0];
    }

    private sealed record DeviceChoice(string? Id, string Label);
}
