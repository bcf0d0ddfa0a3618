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
        private const int CardSize = 2 * 1024 * 1024;

        private static byte[] Image(int length)
        {
            var bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Scans as a program does and returns the one card found, with the SDCard's last progress
        /// event and error message recorded in the arrays given.
        /// </summary>
        private static SDCardDevice ScanSingleCard(SDCard sdCard, ProgressChangedEventArgs[] lastProgress, string[] error)
        {
            sdCard.WriteImageProgressChanged += (sender, e) => lastProgress[0] = e;
            sdCard.ErrorOccured += (sender, e) => error[0] = e.ErrorMessage;
            sdCard.ScanForSdCards();
            return Assert.Single(sdCard.Drives);
        }

        [Fact]
        public void WriteImageFileCopiesTheImageAndReportsAllBytes()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                byte[] image = Image(1500000);
                string imagePath = Path.Combine(devices.Folder, "image.img");
                File.WriteAllBytes(imagePath, image);
                var sdCard = new SDCard();
                var progress = new ProgressChangedEventArgs[1];
                var error = new string[1];

                sdCard.WriteImage(ScanSingleCard(sdCard, progress, error), imagePath);

                Assert.Null(error[0]);
                Assert.Equal(image, File.ReadAllBytes(disk).Take(image.Length));
                Assert.Equal(image.Length, progress[0].BytesTransferred);
                Assert.Equal(100.0, progress[0].PercentageTransferred);
            }
        }

        [Fact]
        public void WriteImageLargerThanTheCardWritesOnlyTheCardsCapacity()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                byte[] image = Image(3000000);
                string imagePath = Path.Combine(devices.Folder, "image.img");
                File.WriteAllBytes(imagePath, image);
                var sdCard = new SDCard();
                var progress = new ProgressChangedEventArgs[1];
                var error = new string[1];

                sdCard.WriteImage(ScanSingleCard(sdCard, progress, error), imagePath);

                Assert.Null(error[0]);
                Assert.Equal(image.Take(CardSize), File.ReadAllBytes(disk));
                Assert.Equal(CardSize, progress[0].BytesTotal);
                Assert.Equal(CardSize, progress[0].BytesTransferred);
            }
        }

        [Fact]
        public void AsyncWriteImageCopiesTheBytesBeforeTheCallback()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                byte[] image = Image(1500000);
                var sdCard = new SDCard();
                var error = new string[1];
                var done = new ManualResetEventSlim();
                byte[] written = null;

                sdCard.AsyncWriteImage(ScanSingleCard(sdCard, new ProgressChangedEventArgs[1], error), image, result =>
                {
                    written = File.ReadAllBytes(disk);
                    done.Set();
                });

                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                Assert.Null(error[0]);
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
                var error = new string[1];

                sdCard.WriteImage(ScanSingleCard(sdCard, new ProgressChangedEventArgs[1], error), Image(1000));

                Assert.Equal("Nutzung der SDKarte ohne Laufwerksbuchstaben wird noch nicht unterstützt", error[0]);
                Assert.All(File.ReadAllBytes(disk), b => Assert.Equal(0, b));
            }
        }

        [Fact]
        public void WriteImageToAGoneDriveRaisesUnableToOpenDisk()
        {
            using (var devices = new StubDevices())
            {
                string disk = devices.AddDisk(1, CardSize, "E:");
                string imagePath = Path.Combine(devices.Folder, "image.img");
                File.WriteAllBytes(imagePath, Image(1000));
                var sdCard = new SDCard();
                var error = new string[1];
                SDCardDevice card = ScanSingleCard(sdCard, new ProgressChangedEventArgs[1], error);
                File.Delete(disk);

                sdCard.WriteImage(card, imagePath);

                Assert.Equal("Unable to open disk.", error[0]);
            }
        }

        [Fact]
        public void WriteImageOfMissingFileThrowsImageException()
        {
            var card = new SDCardDevice(1, @"\\.\PHYSICALDRIVE1", "Card", CardSize, "E:");
            var missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Assert.Throws<ImageException>(() => new SDCard().WriteImage(card, missing));
        }
    }
}
