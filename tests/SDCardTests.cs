using System.IO;
using SDCardLib;
using SDCardLib.Image;
using Xunit;

namespace SDCardLib.Tests
{
    public class SDCardTests
    {
        [Fact]
        public void WriteImageOfMissingFileThrowsImageException()
        {
            var card = new SDCardDevice(1, @"\\.\PHYSICALDRIVE1", "Card", 2097152, "E:");
            var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Throws<ImageException>(() => new SDCard().WriteImage(card, missing));
        }
    }
}
