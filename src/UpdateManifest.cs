namespace HG1Discover;

// The firmware manifest of one channel, read from latest.json or latest-beta.json.
public class UpdateManifest
{
    public string Version   { get; set; } = "";
    public string Changelog { get; set; } = "";
    // Address of the firmware image that UpdateDialog downloads.
    public string Url       { get; set; } = "";
}
