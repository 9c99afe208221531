/*
 * Shows one device's installed and offered firmware with the manifest changelog. Install runs
 * InstallAsync, which downloads the image, posts it to the device's /update address and then polls
 * the device until it reports the manifest version. Progress text reaches the status line, and a
 * failure re-enables Install for another try.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace HG1Discover;

public partial class UpdateDialog : Window
{
    /// <summary>
    /// 40 polls three seconds apart give the device at least two minutes to restart before
    /// InstallAsync gives up with a TimeoutException.
    /// </summary>
    private const int RestartPolls = 40;
    private static readonly TimeSpan RestartPollInterval = TimeSpan.FromSeconds(3);

    private readonly DeviceRow      _device;
    private readonly UpdateManifest _manifest;

    public UpdateDialog(DeviceRow device, UpdateManifest manifest)
    {
        InitializeComponent();
        _device   = device;
        _manifest = manifest;

        DeviceText.Text   = $"{device.Hostname} ({device.Ip})";
        VersionText.Text  = $"Installed: {device.System}    Available: {manifest.Version}";
        ChangelogBox.Text = manifest.Changelog;
    }

    // ── Install ─────────────────────────────────────────────────────────────
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled first so a second click cannot start another install while this one awaits.
        InstallButton.IsEnabled = false;
        // Progress is created on the UI thread, so its reports reach the status line there.
        var progress = new Progress<string>(msg => StatusText.Text = msg);
        try
        {
            await InstallAsync(_device, _manifest, progress);
            StatusText.Text = $"The device now runs {_manifest.Version}.";
        }
        catch (Exception ex)
        {
            StatusText.Text         = "Update failed: " + ex.Message;
            // Any failure, whether download, refused post or timeout, lands here.
            InstallButton.IsEnabled = true;
        }
    }

    // Downloads the image, posts it to the device, then polls the device until it reports the
    // new version. The device restarts after flashing, so it is unreachable for a while.
    internal static async Task InstallAsync(DeviceRow device, UpdateManifest manifest, IProgress<string>? progress = null)
    {
        progress?.Report($"Downloading firmware {manifest.Version}...");
        var image = await MainWindow.InternetHttp.GetByteArrayAsync(manifest.Url);

        progress?.Report($"Sending {image.Length} bytes to the device...");
        // A non-success answer throws HttpRequestException here, before any polling starts.
        using (var resp = await MainWindow.InternetHttp.PostAsync($"http://{device.Ip}/update", new ByteArrayContent(image)))
            resp.EnsureSuccessStatusCode();

        for (int i = 1; i <= RestartPolls; i++)
        {
            await Task.Delay(RestartPollInterval);
            progress?.Report($"Waiting for the device to restart ({i}/{RestartPolls})...");
            var row = await MainWindow.QueryDeviceAsync(device.Ip);
            // Any other version, including the old one reported before the restart, means keep
            // waiting.
            if (row.System != manifest.Version) continue;

            // Only System and Status are copied onto the caller's row, whose setters notify the
            // grid.
            device.System = row.System;
            device.Status = row.Status;
            return;
        }
        throw new TimeoutException($"The device did not come back with version {manifest.Version}.");
    }
}
