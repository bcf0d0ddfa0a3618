/*
 * Holds a drive's index, ID, model, size in bytes and volume letter, all fixed at construction,
 * and formats the size as a short string with a binary unit suffix.
 */
using System.Management;

namespace SDCardLib
{
    public class SDCardDevice
    {
        public string DeviceID
        {
            get;
            private set;
        }

        public uint DriveIndex
        {
            get;
            private set;
        }

        public string Model
        {
            get;
            private set;
        }

        public long Size
        {
            get;
            private set;
        }

        public string VolumeLetter
        {
            get;
            private set;
        }


        /// <summary>
        /// Stores the values as given without checks, so Size may be zero or negative.
        /// </summary>
        public SDCardDevice(uint driveIndex, string deviceId, string model, long size, string volumeLetter)
        {
            DriveIndex = driveIndex;
            DeviceID = deviceId;
            Model = model;
            Size = size;
            VolumeLetter = volumeLetter;
        }

        public string SizeAsHumanReadable()
        {
            string size;
            long tmpSize = Size;
            int i=0;
            // Divides by 1024 while the value exceeds 1024, counting steps; integer division
            // truncates, so 1536 bytes becomes 1 with i at 1, giving "1KB", while exactly 1024
            // stays "1024B".
            while (tmpSize > 1024)
            {
                tmpSize = tmpSize / 1024;
                i++;
            }
            
            // The division count picks the unit, from 0 for bytes up to 5 for PB.
            switch (i)
            {
                case 0:
                    size = tmpSize + "B";
                    break;
                case 1:
                    size = tmpSize + "KB";
                    break;
                case 2:
                    size = tmpSize + "MB";
                    break;
                case 3:
                    size = tmpSize + "GB";
                    break;
                case 4:
                    size = tmpSize + "TB";
                    break;
                case 5:
                    size = tmpSize + "PB";
                    break;
                default:
                    size = tmpSize + "B";
                    break;
            }

            return size;
        }
    }
}
