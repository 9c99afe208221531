/*
 * Checks subnet host lists and version ordering on MainWindow's static helpers.
 */
using System;
using Xunit;

namespace HG1Discover.Tests;

public class ScanRulesTests
{
    [Fact]
    public void A24GivesHostsOneTo254AndABareAddressCountsAs24()
    {
        var hosts = MainWindow.GetSubnetHosts("10.20.30.77/24");

        Assert.Equal(254, hosts.Count);
        Assert.Equal("10.20.30.1", hosts[0]);
        Assert.Equal("10.20.30.254", hosts[^1]);
        Assert.Equal(hosts, MainWindow.GetSubnetHosts("10.20.30.77"));
    }

    [Fact]
    public void A22IsSweptPastItsFirst254Addresses()
    {
        // A /22 spans 1024 addresses; leaving out the network and broadcast addresses gives 1022,
        // ending at 10.20.31.254.
        var hosts = MainWindow.GetSubnetHosts("10.20.28.0/22");

        Assert.Equal(1022, hosts.Count);
        Assert.Equal("10.20.31.254", hosts[^1]);
    }

    [Fact]
    public void APrefixThatIsNotANumberThrows() =>
        Assert.Throws<FormatException>(() => MainWindow.GetSubnetHosts("10.20.30.0/x"));

    /// <summary>
    /// 1.10 above 1.9 shows parts compare as numbers, not text; 2.0 equal to 2 shows a missing part
    /// counts as zero.
    /// </summary>
    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("2.0", "2", 0)]
    public void VersionsCompareByNumericParts(string a, string b, int expected) =>
        Assert.Equal(expected, Math.Sign(MainWindow.CompareVersions(a, b)));
}
