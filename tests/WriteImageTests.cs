/*
 * Writes images to a 2 MiB stub card and reads the card's file back to check its bytes, the last
 * progress event and the error event. The cases cover an image smaller and one larger than the
 * card, the asynchronous in-memory write, a card with no drive letter, and a disk file removed
 * between scan and write. A last case uses an image path that does not exist, which throws
 * instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SDCardLib.Image;
using Xunit;

namespace SDCardLib.Tests
{
    public class WriteImageTests
    {
        /// <summary>
        /// 2097152 bytes: the 1500000-byte images fit, and the 3000000-byte one exceeds it by
        /// 902848 bytes.
        /// </summary>
        private const int CardSize = 2 * 1024 * 1024;

        /// <summary>
        /// The last progress event and the last error message that an SDCard raised.
        /// </summary>
        private sealed class Events
        {
            public ProgressChangedEventArgs LastProgress;
            public string Error;
        }

        private static byte[] Image(int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes each image identical on every run, so a failing
            // comparison repeats.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Scans as a program does, records the SDCard's events and returns the one card found.
        /// </summary>
        private static SDCardDevice ScanSingleCard(SDCard sdCard, Events events)
        {
            // The handlers stay attached for the later write, so events from the scan and the
            // write both land in events, each overwriting the last.
            sdCard.WriteImageProgressChanged += (sender, e) => events.LastProgress = e;
            sdCard.ErrorOccured += (sender, e) => events.Error = e.ErrorMessage;
            sdCard.ScanForSdCards();
            return Assert.Single(sdCard.Drives);
        }

        /// <summary>
        /// Writes the image as a file to a 2 MiB card with volume E: and returns the card's bytes.
        /// </summary>
        private static byte[] WriteImageFileToCard(byte[] image, Events events)
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                string imagePath = Path.Combine(devices.Folder, "image.img");
                File.WriteAllBytes(imagePath, image);
                var sdCard = new SDCard();

                // The image file sits in the stub folder beside PhysicalDrive1, but the stub's
                // disk query lists only names of the form PhysicalDriveN, so it is not taken for a
                // disk.
                sdCard.WriteImage(ScanSingleCard(sdCard, events), imagePath);

                // Read inside the using block, before Dispose deletes the folder and the disk file
                // with it.
                return File.ReadAllBytes(disk);
            }
        }

        [Fact]
        public void WriteImageFileCopiesTheImageAndReportsAllBytes()
        {
            byte[] image = Image(1500000);
            var events = new Events();

            byte[] card = WriteImageFileToCard(image, events);

            Assert.Null(events.Error);
            // Only the image's length is compared, since the card file stays 2 MiB long.
            Assert.Equal(image, card.Take(image.Length));
            Assert.Equal(image.Length, events.LastProgress.BytesTransferred);
            // 1500000 of 1500000 bytes gives exactly 100.0, so the last event must cover the whole
            // image.
            Assert.Equal(100.0, events.LastProgress.PercentageTransferred);
        }

        [Fact]
        public void WriteImageLargerThanTheCardWritesOnlyTheCardsCapacity()
        {
            byte[] image = Image(3000000);
            var events = new Events();

            byte[] card = WriteImageFileToCard(image, events);

            Assert.Null(events.Error);
            // The sequences must match in length too, so the card file stays exactly 2097152
            // bytes: the write stops at the card's size and does not grow the file.
            Assert.Equal(image.Take(CardSize), card);
            // BytesTotal is the card's size, not the image's 3000000 bytes.
            Assert.Equal(CardSize, events.LastProgress.BytesTotal);
            Assert.Equal(CardSize, events.LastProgress.BytesTransferred);
        }

        [Fact]
        public void AsyncWriteImageCopiesTheBytesBeforeTheCallback()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                byte[] image = Image(1500000);
                var sdCard = new SDCard();
                var events = new Events();
                var done = new ManualResetEventSlim();
                byte[] written = null;

                // The disk is read inside the callback, so the check below fails unless the copy
                // is complete by the time it runs.
                sdCard.AsyncWriteImage(ScanSingleCard(sdCard, events), image, result =>
                {
                    written = File.ReadAllBytes(disk);
                    done.Set();
                });

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Null(events.Error);
                Assert.Equal(image, written.Take(image.Length));
            }
        }

        [Fact]
        public void WriteImageToACardWithoutDriveLetterRaisesErrorAndLeavesTheCard()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize);
                var sdCard = new SDCard();
                var events = new Events();

                // This overload takes the image as bytes; the only card found has no drive letter.
                sdCard.WriteImage(ScanSingleCard(sdCard, events), Image(1000));

                Assert.Equal("Nutzung der SDKarte ohne Laufwerksbuchstaben wird noch nicht unterstützt", events.Error);
                // Every byte must still be 0, as File.Create and SetLength left it, so nothing
                // reached the card before the error.
                Assert.All(File.ReadAllBytes(disk), b => Assert.Equal(0, b));
            }
        }

        [Fact]
        public void WriteImageToAGoneDriveRaisesUnableToOpenDisk()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                var sdCard = new SDCard();
                var events = new Events();
                SDCardDevice card = ScanSingleCard(sdCard, events);
                // Deleting the disk file after the scan makes opening the physical drive fail
                // while the card is still listed.
                File.Delete(disk);

                sdCard.WriteImage(card, Image(1000));

                Assert.Equal("Unable to open disk.", events.Error);
            }
        }

        [Fact]
        public void WriteImageOfMissingFileThrowsImageException()
        {
            var card = new SDCardDevice(1, @"\\.\PHYSICALDRIVE1", "Card", CardSize, "E:");
            var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // No stub folder is set up here, so the test relies on the missing image file to end
            // the write with an ImageException.
            Assert.Throws<ImageException>(() => new SDCard().WriteImage(card, missing));
        }
    }
}
