/*
 * Checks that 1024 bytes stay shown as 1024B and that 3000000 bytes, about 2.86 MiB, show as 2MB,
 * so the fraction is dropped.
 */
using SDCardLib;
using Xunit;

namespace SDCardLib.Tests
{
    public class SDCardDeviceTests
    {
        [Theory]
        [InlineData(1024, "1024B")]
        [InlineData(3000000, "2MB")]
        public void SizeAsHumanReadableDividesOnlyAbove1024(long size, string expected)
        {
            var card = new SDCardDevice(1, @"\\.\PHYSICALDRIVE1", "Card", size, "E:");
            Assert.Equal(expected, card.SizeAsHumanReadable());
        }
    }
}
