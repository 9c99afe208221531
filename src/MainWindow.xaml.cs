/*
 * Finds the target devices on a local IPv4 subnet, shows their live status in a grid, and offers
 * firmware updates from an online manifest. Network interfaces are turned into ranked subnet
 * candidates that prefill the subnet box. A scan pings every host so the OS ARP cache fills, then
 * keeps ARP entries whose MAC starts with the fixed OUI. It queries each match's status XML over
 * HTTP and marks rows against the manifest for the chosen channel. The cached `_manifest` and the
 * channel button's text are shared by the scan, the channel toggle and the per-row update button.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace HG1Discover;

public partial class MainWindow : Window
{
    private const string MicrochipOui   = "68:27:19";
    private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(3);
    private static readonly string[]   SkipPrefixes = BuildSkipPrefixes();
    /// <summary>
    /// Client for device status calls on the LAN: connecting gives up after 2 s and a whole request
    /// after 3 s, so dead hosts fail fast; pooled connections are recycled every minute.
    /// </summary>
    private static readonly HttpClient Http =
        new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(2), PooledConnectionLifetime = TimeSpan.FromMinutes(1) }) { Timeout = StatusTimeout };

    /// <summary>
    /// A separate client with a longer 15 s timeout, used only for fetching the update manifest
    /// from the internet.
    /// </summary>
    public static readonly HttpClient InternetHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private const string ManifestBaseUrl = "https://downloads.vendor.example/hg1v4";

    /// <summary>
    /// Manifest from the last scan for the current channel; null before any scan, after a channel
    /// switch, or when the fetch failed. Every update-state decision checks it first.
    /// </summary>
    private UpdateManifest? _manifest;

    public ObservableCollection<DeviceRow> Devices { get; } = new();

    public MainWindow()
    {
        InitializeComponent();
        ResultsGrid.ItemsSource = Devices;

        // Candidates arrive best-first, so index 0 is the preferred interface. Text is set too
        // because RunScanAsync reads SubnetBox.Text, not the selected item.
        var candidates = GetSubnetCandidates();
        SubnetBox.ItemsSource = candidates;
        if (candidates.Count > 0)
        {
            SubnetBox.SelectedIndex = 0;
            SubnetBox.Text          = candidates[0].Subnet;
        }

        VersionText.Text = "v" + GetAppVersion();
        SubnetBox.Focus();
    }

    // ── Update link ─────────────────────────────────────────────────────────
    private void UpdateLink_Click(object sender, RoutedEventArgs e)
    {
        // The updater is looked for beside the running executable; when it is missing, only a
        // status message is shown.
        var updaterPath = System.IO.Path.Combine(AppContext.BaseDirectory, "updater.exe");
        if (!System.IO.File.Exists(updaterPath))
        {
            StatusText.Text = "Auto-updater not found. Download the latest MSI from https://downloads.vendor.example/hg1v4/HG1Discover.msi";
            return;
        }
        try { Process.Start(new ProcessStartInfo(updaterPath) { Arguments = "/checknow", UseShellExecute = true }); }
        catch (Exception ex) { StatusText.Text = "Could not launch updater: " + ex.Message; }
    }

    // ── Version ─────────────────────────────────────────────────────────────
    // Returns the informational version without any '+buildmetadata' suffix,
    // keeping a prerelease tag intact.
    private static string GetAppVersion()
    {
        var assembly = typeof(MainWindow).Assembly;

        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plusIdx = info.IndexOf('+');
            // Example: "1.4.0-beta.2+abc123" becomes "1.4.0-beta.2"; a value without '+' is
            // returned unchanged.
            return plusIdx >= 0 ? info[..plusIdx] : info;
        }

        // Fall back to the assembly version, trimming the fourth (revision)
        // component so the title bar always shows a clean three-part number.
        var ver = assembly.GetName().Version;
        return ver is null ? "0.0.0" : $"{ver.Major}.{ver.Minor}.{ver.Build}";
    }

    private static string[] BuildSkipPrefixes()
    {
        var list = new List<string> { "169.254.", "127." };
        for (int i = 64; i <= 127; i++) list.Add($"100.{i}.");
        return list.ToArray();
    }

    /// <summary>
    /// Plain ordinal prefix test on the dotted string; any address not matching a skip prefix
    /// counts as LAN.
    /// </summary>
    private static bool IsLanIp(string ip) =>
        !SkipPrefixes.Any(p => ip.StartsWith(p, StringComparison.Ordinal));

    // Interfaces without a default gateway are skipped — they can never reach an
    // internet-connected HG1v4, so including them just produces empty scans.
    public static List<SubnetCandidate> GetSubnetCandidates()
    {
        var results = new List<SubnetCandidate>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up and not loopback can take part in a scan.
                if (nic.OperationalStatus != OperationalStatus.Up)              continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)  continue;

                var props = nic.GetIPProperties();
                if (props.GatewayAddresses.Count == 0) continue;

                // Rank: 0 = Ethernet (wired), 1 = Wi-Fi, 2 = other, 3 = VPN/PPP
                int    rank = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet          => 0,
                    NetworkInterfaceType.GigabitEthernet   => 0,
                    NetworkInterfaceType.FastEthernetT     => 0,
                    NetworkInterfaceType.FastEthernetFx    => 0,
                    NetworkInterfaceType.Wireless80211     => 1,
                    NetworkInterfaceType.Tunnel            => 3,
                    NetworkInterfaceType.Ppp               => 3,
                    _                                      => 2,
                };
                string kind = nic.NetworkInterfaceType switch
                {
                    NetworkInterfaceType.Ethernet          => "Ethernet",
                    NetworkInterfaceType.GigabitEthernet   => "Ethernet",
                    NetworkInterfaceType.FastEthernetT     => "Ethernet",
                    NetworkInterfaceType.FastEthernetFx    => "Ethernet",
                    NetworkInterfaceType.Wireless80211     => "Wi-Fi",
                    NetworkInterfaceType.Tunnel            => "VPN",
                    NetworkInterfaceType.Ppp               => "PPP",
                    _                                      => "Other",
                };

                int metric = 9999;
                // The Index reported by the IPv4 properties serves as the secondary sort key; if
                // it can't be read, 9999 pushes the interface behind the others of the same rank.
                try { metric = props.GetIPv4Properties()?.Index ?? 9999; } catch { }

                // Each IPv4 address on an interface yields its own candidate, so a NIC with two
                // addresses appears twice.
                foreach (var addr in props.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var ip = addr.Address.ToString();
                    if (!IsLanIp(ip)) continue;
                    var maskStr = addr.IPv4Mask?.ToString();
                    if (string.IsNullOrEmpty(maskStr)) continue;

                    uint ipU   = IpToUInt(ip);
                    uint maskU = IpToUInt(maskStr);
                    if (maskU == 0) continue;

                    uint   network = ipU & maskU;
                    int    prefix  = PopCount(maskU);
                    string subnet  = $"{UIntToIp(network)}/{prefix}";
                    results.Add(new SubnetCandidate(subnet, kind, Truncate(nic.Description ?? nic.Name, 40), rank, metric));
                }
            }
        }
        catch { }

        // Wired before Wi-Fi before other before VPN/PPP, then by interface index; OrderBy is
        // stable, so ties keep enumeration order.
        return results
            .OrderBy(c => c.Rank)
            .ThenBy(c => c.Metric)
            .ToList();
    }

    /// <summary>
    /// With max 40, a longer description keeps its first 39 characters plus an ellipsis, giving 40
    /// characters in total.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..(max - 1)] + "…" : s;

    /// <summary>
    /// Returns the best-ranked candidate's subnet, or null when there is none or enumeration
    /// throws.
    /// </summary>
    private static string? GetDefaultSubnet()
    {
        try { return GetSubnetCandidates().FirstOrDefault()?.Subnet; }
        catch { }
        return null;
    }

    /// <summary>
    /// Expects four dot-separated octets; byte.Parse throws for a value above 255 or non-digits,
    /// and fewer than four parts throws too, which RunScanAsync reports as an error.
    /// </summary>
    private static uint IpToUInt(string ip)
    {
        var p = ip.Split('.');
        return ((uint)byte.Parse(p[0]) << 24) | ((uint)byte.Parse(p[1]) << 16) |
               ((uint)byte.Parse(p[2]) << 8)  |  byte.Parse(p[3]);
    }

    private static string UIntToIp(uint v) =>
        $"{(v >> 24) & 0xFF}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";

    private static int PopCount(uint v) { int c = 0; while (v != 0) { c += (int)(v & 1); v >>= 1; } return c; }

    internal static List<string> GetSubnetHosts(string subnet)
    {
        var parts = subnet.Split('/');
        var baseIp = parts[0];
        // A subnet typed without "/n" is treated as a /24.
        int prefix = parts.Length > 1 ? int.Parse(parts[1]) : 24;
        uint baseU  = IpToUInt(baseIp);
        // Mask with the top prefix bits set; prefix 0 is special-cased because shifting a uint by
        // 32 keeps the value unchanged instead of clearing it. Example: /24 gives 0xFFFFFF00, so
        // total is 255.
        uint netmask = prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - prefix);
        uint network = baseU & netmask;
        long total   = (~netmask) & 0xFFFFFFFFu;
        // From a /24 up the broadcast address is left out, and wider networks are swept only up
        // to a /16 (65534 hosts, several minutes) so that a /8 still ends.
        if (total > 254) total = Math.Min(total - 1, 65534);
        var list = new List<string>((int)total);
        // Hosts run from network+1 upward. For /31 total is 1, giving one address; for /32 total
        // is 0 and the list is empty, so the scan finds nothing.
        for (uint i = 1; i <= total; i++) list.Add(UIntToIp(network + i));
        return list;
    }

    // arp -a cache only populates for hosts we've recently sent traffic to.
    // Ping-sweeps the whole subnet first, then reads the OS ARP table and
    // filters it down to Microchip OUI (68:27:19) entries — which in a
    // one-HG1v4-per-customer deployment identifies exactly the device, no
    // hostname-prefix guessing required.
    internal static async Task<List<(string Ip, string Mac)>> ArpScanAsync(string subnet, IProgress<string>? progress = null)
    {
        var hosts = GetSubnetHosts(subnet);
        progress?.Report($"Pinging {hosts.Count} host(s)...");

        // At most 64 pings are in flight at once, each waiting up to 500 ms, so a 254-host
        // sweep takes roughly 2 seconds.
        using var sem = new SemaphoreSlim(64);
        await Task.WhenAll(hosts.Select(async ip =>
        {
            await sem.WaitAsync();
            // Replies and failures are both ignored; the ping only exists to make the OS resolve
            // and cache each host's MAC.
            try { using var ping = new Ping(); await ping.SendPingAsync(ip, 500); } catch { }
            finally { sem.Release(); }
        }));

        progress?.Report("Reading ARP table...");

        var psi = new ProcessStartInfo("arp", "-a")
        {
            RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        using var proc = Process.Start(psi)!;
        // Output is read to the end before waiting for exit, so a full output pipe cannot stall
        // the arp process.
        var output = await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync();

        var results = new List<(string Ip, string Mac)>();
        // Matches an IPv4 address followed by a 17-character dash-separated MAC, as arp -a prints;
        // header and interface lines don't match and are skipped.
        var row     = new Regex(@"\s*(\d+\.\d+\.\d+\.\d+)\s+([\da-f-]{17})", RegexOptions.IgnoreCase);
        foreach (var line in output.Split('\n'))
        {
            var m = row.Match(line);
            if (!m.Success) continue;
            var ip  = m.Groups[1].Value;
            // Dashes become colons and letters lowercase so the MAC can be compared directly with
            // the colon-form OUI.
            var mac = m.Groups[2].Value.Replace("-", ":").ToLowerInvariant();
            if (!mac.StartsWith(MicrochipOui)) continue;
            results.Add((ip, mac));
        }
        return results;
    }

    internal static async Task<DeviceRow> QueryDeviceAsync(string ip)
    {
        // Every field starts as a dash so a failed query still yields a displayable row.
        var row = new DeviceRow { Ip = ip, Hostname = "—", Status = "—", Internet = "—", Cloud = "—", System = "—" };
        try
        {
            // A second timeout token covers reading the body as well as the request itself.
            using var cts = new CancellationTokenSource(StatusTimeout);
            var resp = await Http.GetAsync($"http://{ip}/live/status.xml", cts.Token);
            if (resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync(cts.Token);
                var root = XDocument.Parse(text).Root!;
                row.Hostname = root.Element("device")?.Value ?? "—";
                // A missing run, internet or cloud element counts as "0", so the row reads
                // Stopped, Down or No instead of failing.
                row.Status   = (root.Element("run")?.Value ?? "0") == "1" ? "Running" : "Stopped";
                row.Internet = (root.Element("internet")?.Value ?? "0") == "1" ? "Up" : "Down";
                row.Cloud    = (root.Element("cloud")?.Value ?? "0") == "1" ? "Yes" : "No";
                row.System   = root.Element("system")?.Value ?? "—";
            }
            else row.Status = "Unreachable";
        }
        catch { row.Status = "Unreachable"; }
        return row;
    }

    private void SubnetBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The IsEnabled check stops Enter from starting a second scan while one is running, since
        // the button is disabled during a scan.
        if (e.Key == Key.Enter && ScanButton.IsEnabled)
            _ = RunScanAsync();
    }

    private void ScanButton_Click(object sender, RoutedEventArgs e) => _ = RunScanAsync();

    // ── Channel toggle ───────────────────────────────────────────────────────
    private void ChannelButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's caption doubles as the channel setting: FetchManifestAsync and
        // UpdateButton_Click both read it back as "Stable" or "Beta".
        var current = (string)ChannelButton.Content;
        ChannelButton.Content = current == "Stable" ? "Beta" : "Stable";

        // Channel changed — drop the cached manifest; rows show no update state until the next scan.
        _manifest = null;
        RefreshUpdateColumn();
    }

    // ── Update button ────────────────────────────────────────────────────────
    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a grid row, so its DataContext is that row's DeviceRow.
        if (sender is not Button btn || btn.DataContext is not DeviceRow device) return;
        // Without a manifest there is no target version to install, so the click does nothing.
        if (_manifest is null) return;

        // Beta warning gate.
        var channel = (string)ChannelButton.Content;
        if (channel == "Beta")
        {
            var warn = new BetaWarningDialog { Owner = this };
            if (warn.ShowDialog() != true) return;
        }

        var dlg = new UpdateDialog(device, _manifest) { Owner = this };
        // Modal: the refresh below runs only after the dialog is closed.
        dlg.ShowDialog();

        // Refresh after dialog closes — the device may have updated.
        RefreshUpdateColumn();
    }

    private void RefreshUpdateColumn()
    {
        foreach (var d in Devices)
            ApplyManifestTo(d);
    }

    private void ApplyManifestTo(DeviceRow d)
    {
        // Only show the update state when the device firmware is known AND the device is reachable.
        // Entries without a firmware version or unreachable devices show a blank cell.
        if (_manifest is null || d.System == "—" || d.Status == "Unreachable")
        {
            d.LatestVersion   = "";
            d.UpdateAvailable = false;
            d.UpToDate        = false;
            d.Changelog       = "";
            return;
        }

        d.LatestVersion   = _manifest.Version;
        d.Changelog       = _manifest.Changelog;
        // cmp > 0 means the manifest is newer. A device at or above the manifest version counts as
        // up to date, so exactly one of the two flags is set.
        int cmp           = CompareVersions(_manifest.Version, d.System);
        d.UpdateAvailable = cmp > 0;
        d.UpToDate        = cmp <= 0;
    }

    /// <summary>
    /// Compares numeric dot-separated parts left to right; missing or non-numeric parts count as 0.
    /// Examples: "1.10" vs "1.9" gives 1 (10 &gt; 9), "1.2" vs "1.2.0" gives 0, and "2-beta" parses
    /// as 0.
    /// </summary>
    internal static int CompareVersions(string a, string b)
    {
        var pa = a.Split('.');
        var pb = b.Split('.');
        int len = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < len; i++)
        {
            int ia = i < pa.Length && int.TryParse(pa[i], out var va) ? va : 0;
            int ib = i < pb.Length && int.TryParse(pb[i], out var vb) ? vb : 0;
            if (ia != ib) return ia.CompareTo(ib);
        }
        return 0;
    }

    private async Task<UpdateManifest?> FetchManifestAsync(string channel)
    {
        // The channel picks the manifest file; any value other than "Beta" falls back to the
        // stable file.
        var fileName = channel == "Beta" ? "latest-beta.json" : "latest.json";
        var url      = $"{ManifestBaseUrl}/{fileName}";
        try
        {
            var json = await InternetHttp.GetStringAsync(url);
            return JsonSerializer.Deserialize<UpdateManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    // ─── Open browser on double-click ────────────────────────────────────────
    private void ResultsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ResultsGrid.SelectedItem is not DeviceRow row) return;
        if (string.IsNullOrWhiteSpace(row.Ip)) return;
        try
        {
            var psi = new ProcessStartInfo($"http://{row.Ip}/")
            {
                UseShellExecute = true,   // delegates to the OS default browser
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Could not open browser: " + ex.Message;
        }
    }

    private async Task RunScanAsync()
    {
        var subnet = SubnetBox.Text.Trim();
        if (string.IsNullOrEmpty(subnet))
        {
            StatusText.Text = "Enter a subnet (e.g. 192.168.0.0/24).";
            return;
        }
        ScanButton.IsEnabled        = false;
        ScanButton.Content          = "Scanning…";
        Progress.Visibility         = Visibility.Visible;
        // The grid is emptied before scanning, so a failed or empty scan leaves no stale rows.
        Devices.Clear();
        CountText.Text              = "";

        // Created on the UI thread, so reports from the background scan are posted back there and
        // may safely set StatusText.
        var progress = new Progress<string>(msg => StatusText.Text = msg);

        try
        {
            var channel = (string)ChannelButton.Content;

            // Fetch manifest and do the scan in parallel.
            var manifestTask = FetchManifestAsync(channel);

            // The ping sweep and arp run on the thread pool so the window stays responsive.
            var devices = await Task.Run(() => ArpScanAsync(subnet, progress));
            if (devices.Count == 0)
            {
                StatusText.Text = "No HG1v4 devices found.";
                // On this early return `_manifest` keeps whatever value it had; the finally block
                // still restores the button.
                return;
            }

            ((IProgress<string>)progress).Report($"Querying {devices.Count} device(s)...");
            var queryTasks = devices.Select(async entry =>
            {
                // Every device is queried at the same time; each query is bounded by
                // StatusTimeout, so this step takes about 3 s at most.
                var row = await QueryDeviceAsync(entry.Ip);
                row.Mac = entry.Mac;
                return row;
            });
            var results = await Task.WhenAll(queryTasks);
            var sorted  = results.OrderBy(r => IpToUInt(r.Ip)).ToList();

            // Awaited only now, so the manifest download overlaps the whole scan; the manifest
            // must be set before ApplyManifestTo runs on each row.
            _manifest = await manifestTask;
            foreach (var row in sorted)
            {
                ApplyManifestTo(row);
                Devices.Add(row);
            }

            var manifestNote = _manifest is null ? " (update server unreachable)" : "";
            StatusText.Text = "Scan complete." + manifestNote;
            CountText.Text  = $"{sorted.Count} device(s)";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
        }
        finally
        {
            // Runs on success, error and early return alike, so the Scan button is always usable
            // again.
            ScanButton.IsEnabled  = true;
            ScanButton.Content    = "Scan";
            Progress.Visibility   = Visibility.Collapsed;
        }
    }
}

/// <summary>
/// One entry in the subnet box, built by GetSubnetCandidates: Rank and Metric drive the ordering,
/// while Kind and Description describe the source interface.
/// </summary>
public class SubnetCandidate
{
    public string Subnet      { get; }
    public string Kind        { get; }
    public string Description { get; }
    public int    Rank        { get; }
    public int    Metric      { get; }

    public SubnetCandidate(string subnet, string kind, string description, int rank, int metric)
    {
        Subnet = subnet; Kind = kind; Description = description; Rank = rank; Metric = metric;
    }

    /// <summary>
    /// The combo box shows items through ToString, so candidates appear as their subnet string, the
    /// same text RunScanAsync parses.
    /// </summary>
    public override string ToString() => Subnet;
}
