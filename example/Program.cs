/*
 * Scans for SD cards and prints each one, then, given an image path, writes that image to the
 * first card and exits with 1 on any failure. Failures arrive two ways: as ErrorOccured events,
 * which set failed, or as an ImageException.
 */
using System;
using SDCardLib.Image;

namespace SDCardLib.Example
{
    /// <summary>
    /// Lists the SD cards found and, given an image path, writes that image to the first card.
    /// </summary>
    internal static class Program
    {
        #region Entry Point

        private static int Main(string[] args)
        {
            var sdCard = new SDCard();
            bool failed = false;
            sdCard.WriteImageProgressChanged += (sender, e) => Console.WriteLine($"{e.PercentageTransferred:0}%");
            // WriteImage can raise this event and return without throwing, so the flag is what
            // carries such an error to the exit code.
            sdCard.ErrorOccured += (sender, e) =>
            {
                failed = true;
                Console.WriteLine($"Error: {e.ErrorMessage}");
            };

            sdCard.ScanForSdCards();
            foreach (SDCardDevice card in sdCard.Drives)
                Console.WriteLine($"Drive {card.DriveIndex}: {card.Model}, {card.SizeAsHumanReadable()}, volume '{card.VolumeLetter}'");

            // With no argument the program only lists the cards and succeeds, even when none was
            // found.
            if (args.Length < 1)
                return 0;
            if (sdCard.Drives.Count < 1)
            {
                Console.WriteLine("No SD card found.");
                return 1;
            }

            Console.WriteLine($"Writing {args[0]} to drive {sdCard.Drives[0].DriveIndex}");
            try
            {
                sdCard.WriteImage(sdCard.Drives[0], args[0]);
            }
            catch (ImageException ex)
            {
                // The inner exception, when present, holds the underlying cause.
                Console.WriteLine($"Error: {ex.InnerException?.Message ?? ex.Message}");
                return 1;
            }

            return failed ? 1 : 0;
        }

        #endregion // Entry Point
    }
}
