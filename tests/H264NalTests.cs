using SyriNia.Host.Encoding;

namespace SyriNia.Host.Tests;

public class H264NalTests
{
    [Theory]
    [InlineData(true, new byte[] { 0, 0, 1, 0x09, 0xf0, 0, 0, 1, 0x67, 0x42, 0, 0, 1, 0x68, 0xce, 0, 0, 1, 0x65, 0x88 })] // AUD, SPS, PPS, IDR
    [InlineData(false, new byte[] { 0, 0, 1, 0x65, 0x88, 0x84, 0, 0, 1, 0x67, 0x42 })] // IDR slice first: what follows the picture isn't read
    [InlineData(false, new byte[] { 0, 0, 1, 0x41, 0x9a, 0x02, 0, 0, 1, 0x67, 0x42 })] // non-IDR slice first
    [InlineData(false, new byte[] { 0x67, 0x42, 0x00, 0x1f, 0x68 })] // no start code
    [InlineData(true, new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0x00, 0x1f })] // 4-byte start code
    public void ContainsSps_looks_for_an_sps_before_the_first_slice(bool expected, byte[] accessUnit)
        => Assert.Equal(expected, H264Nal.ContainsSps(accessUnit));
}
