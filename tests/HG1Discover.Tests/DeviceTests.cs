/*
 * Runs the status query and InstallAsync against a DeviceListener on localhost, which plays the
 * device and, in the install tests, the firmware server too.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace HG1Discover.Tests;

public class DeviceTests
{
    /// <summary>
    /// Flag values map as the first test expects: run 1 reads Running, internet 0 reads Down, cloud
    /// 1 reads Yes.
    /// </summary>
    private static string StatusXml(string system) =>
        $"<status><device>HG1-Kitchen</device><run>1</run><internet>0</internet><cloud>1</cloud><system>{system}</system></status>";

    [Fact]
    public async Task StatusXmlFillsTheRow()
    {
        using var device = new DeviceListener((path, _) => path == "/live/status.xml" ? StatusXml("2.0.3") : null);

        var row = await MainWindow.QueryDeviceAsync(device.Host);

        Assert.Equal("HG1-Kitchen", row.Hostname);
        Assert.Equal("Running", row.Status);
        Assert.Equal("Down", row.Internet);
        Assert.Equal("Yes", row.Cloud);
        Assert.Equal("2.0.3", row.System);
    }

    [Fact]
    public async Task ABodyThatIsNotXmlIsUnreachable()
    {
        using var device = new DeviceListener((_, _) => "not xml");

        var row = await MainWindow.QueryDeviceAsync(device.Host);

        Assert.Equal("Unreachable", row.Status);
    }

    [Fact]
    public async Task InstallPostsTheImageAndWaitsForTheNewVersion()
    {
        byte[]? received = null;
        // Status answers 2.0.3 until the /update post is received and 2.1.0 afterwards, so the
        // first poll, after one three-second delay, ends the install.
        using var device = new DeviceListener((path, body) =>
        {
            if (path == "/fw.bin") return "IMAGE 2.1.0";
            if (path == "/update") { received = body; return "OK"; }
            // The device reports the new version once it has taken the image.
            return StatusXml(received is null ? "2.0.3" : "2.1.0");
        });
        var row      = new DeviceRow { Ip = device.Host, System = "2.0.3" };
        var manifest = new UpdateManifest { Version = "2.1.0", Url = $"http://{device.Host}/fw.bin" };

        await UpdateDialog.InstallAsync(row, manifest);

        // The posted body must be exactly the bytes served at the manifest Url.
        Assert.Equal(Encoding.UTF8.GetBytes("IMAGE 2.1.0"), received);
        Assert.Equal("2.1.0", row.System);
    }

    [Fact]
    public async Task InstallFailsWhenTheDeviceRefusesTheImage()
    {
        // Every path but the image answers 500, so the /update post fails and InstallAsync throws
        // before it waits for a restart.
        using var device = new DeviceListener((path, _) => path == "/fw.bin" ? "IMAGE 2.1.0" : null);
        var row      = new DeviceRow { Ip = device.Host, System = "2.0.3" };
        var manifest = new UpdateManifest { Version = "2.1.0", Url = $"http://{device.Host}/fw.bin" };

        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateDialog.InstallAsync(row, manifest));
    }
}
