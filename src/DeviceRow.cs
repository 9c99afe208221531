using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HG1Discover;

// One row of the results grid. Every setter raises PropertyChanged, so rows that the grid
// already shows follow ApplyManifestTo after a channel switch or an update.
public class DeviceRow : INotifyPropertyChanged
{
    public string Ip              { get; set => Set(ref field, value); } = "";
    public string Mac             { get; set => Set(ref field, value); } = "";
    public string Hostname        { get; set => Set(ref field, value); } = "";
    public string Status          { get; set => Set(ref field, value); } = "";
    public string Internet        { get; set => Set(ref field, value); } = "";
    public string Cloud           { get; set => Set(ref field, value); } = "";
    public string System          { get; set => Set(ref field, value); } = "";
    public string LatestVersion   { get; set => Set(ref field, value); } = "";
    public string Changelog       { get; set => Set(ref field, value); } = "";
    public bool   UpdateAvailable { get; set => Set(ref field, value); }
    public bool   UpToDate        { get; set => Set(ref field, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
