/*
 * Unit tests for two helpers: versions compare numerically part by part (1.0.10 above 1.0.9, empty
 * string gives 0), and CRC16 gives XMODEM's check value for "123456789".
 */
using System.Text;
using Xunit;

public class RuleTests
{
    [Fact]
    public void VersionsCompareByEachNumber()
    {
        Assert.True(VersionInfo.GetVersion("1.0.10") > VersionInfo.GetVersion("1.0.9"));
        Assert.True(VersionInfo.GetVersion("2.0.0") > VersionInfo.GetVersion("1.9.9"));
        Assert.Equal(0L, VersionInfo.GetVersion(""));
    }

    [Fact]
    public void Crc16IsXModemCrc()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0x31C3, CRC16.Compute(data, 0, data.Length));
    }
}
