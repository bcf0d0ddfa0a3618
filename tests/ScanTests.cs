/*
 * Checks that the synchronous scan of stub disks lists only the removable card with a medium, with
 * its index, device ID, size and letter. Also checks that the asynchronous scan has filled Drives
 * before its callback runs.
 */
using System;
using System.Threading;
using Xunit;

namespace SDCardLib.Tests
{
    public class ScanTests
    {
        private const long CardSize = 2 * 1024 * 1024;

        [Fact]
        public void ScanListsOnlyRemovableDisksWithAMedium()
        {
            using (var devices = new StubDevices())
            {
                devices.AddDisk(1, CardSize, "E:");
                // Size 0 is a reader with no card, which must not be listed.
                devices.AddDisk(2, 0);
                // Also expected to be left out, though it has a medium and a volume letter.
                devices.AddDisk(255, CardSize, "F:");
                var sdCard = new SDCard();

                sdCard.ScanForSdCards();

                SDCardDevice card = Assert.Single(sdCard.Drives);
                Assert.Equal(1u, card.DriveIndex);
                Assert.Equal(@"\\.\PHYSICALDRIVE1", card.DeviceID);
                Assert.Equal(CardSize, card.Size);
                Assert.Equal("E:", card.VolumeLetter);
            }
        }

        [Fact]
        public void AsyncScanFillsDrivesBeforeTheCallback()
        {
            using (var devices = new StubDevices())
            {
                devices.AddDisk(1, CardSize, "E:");
                var sdCard = new SDCard();
                var done = new ManualResetEventSlim();
                int? count = null;

                sdCard.AsyncScanForSdCards(result =>
                {
                    // If Drives is still null here, count stays null and the check below fails.
                    count = sdCard.Drives?.Count;
                    done.Set();
                });

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(1, count);
            }
        }
    }
}
