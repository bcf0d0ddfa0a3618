/*
 * Finds removable disks through WMI and reaches them through Win32 device paths,
 * \\.\PhysicalDriveN for whole disks and \\.\X: for volumes. DeviceIoControl requests read the
 * disk length, check the media and lock, dismount, query or unlock a volume. ReadFile and
 * WriteFile move raw blocks. Enumeration opens and closes its own handles. OpenPhysicalDrive and
 * OpenVolume hand theirs to the caller, who passes them to the block and volume methods and
 * disposes them. WriteBlock does not throw: it records failures in one static field that callers
 * clear before writing and read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using HLKTXH9QA4SbjwOMbr;
using Microsoft.Win32.SafeHandles;
using SDCardLib;
using SDCardLib.Image;
using SDCardLib.Native;

namespace SDCardIO
{
    internal static class RawDiskAccess
    {
        #region Public Methods

        /// <summary>
        /// Opens the drive only for the length query; the using block closes the handle again. An
        /// open failure becomes an IOException carrying the Win32 error text and HRESULT.
        /// </summary>
        internal static long GetDiskLength(uint driveIndex)
        {
            var filename = $@"\\.\PhysicalDrive{driveIndex}";
            using (SafeFileHandle handle = NativeMethods.CreateFile(filename, EFileAccess.GenericAll,
                    FileShare.ReadWrite, IntPtr.Zero,
                    ECreationDisposition.OpenExisting, EFileAttributes.Device, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    string suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                    throw new IOException($"Unable to get disk length ({suffix}).", NativeMethods.GetHRForLastWin32Error());
                }

                return QueryLengthInfo(handle);
            }
        }

        internal static long QueryLengthInfo(SafeFileHandle handle)
        {
            long size = 0;
            int bytesReturned = 0;
            // IOCTL_DISK_GET_LENGTH_INFO sends no input and writes the disk length in bytes as an
            // 8-byte value straight into size, which is why the output length is 8.
            if (!NativeMethods.DeviceIoControl(handle, EIOControlCode.IOCTL_DISK_GET_LENGTH_INFO, IntPtr.Zero, 0, ref size, 8, ref bytesReturned, IntPtr.Zero))
            {
                string suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                throw new IOException($"Unable to get disk length ({suffix}).", NativeMethods.GetHRForLastWin32Error());
            }

            return size;
        }

        /// <summary>
        /// Opens with read-attributes access only and sends StorageCheckVerify2. A failed open or a
        /// failed check both surface as IOException, which EnumerateDevices uses to skip the disk.
        /// </summary>
        internal static void VerifyDevice(uint driveIndex)
        {
            var filename = $@"\\.\PhysicalDrive{driveIndex}";
            using (SafeFileHandle handle = NativeMethods.CreateFile(filename, EFileAccess.FILE_READ_ATTRIBUTES,
                    FileShare.ReadWrite, IntPtr.Zero,
                    ECreationDisposition.OpenExisting, 0, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    string suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                    throw new IOException($"Unable to open disk ({suffix}).", NativeMethods.GetHRForLastWin32Error());
                }

                long _ = 0;
                int bytesReturned = 0;

                if (!NativeMethods.DeviceIoControl(handle, EIOControlCode.StorageCheckVerify2, IntPtr.Zero, 0, ref _, 8, ref bytesReturned, IntPtr.Zero))
                {
                    string suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                    throw new IOException($"Unable to verify disk ({suffix}).", NativeMethods.GetHRForLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Each removable disk that passes VerifyDevice and GetDiskLength becomes one SDCardDevice.
        /// Its volumes are joined with ", " into a single string.
        /// </summary>
        internal static List<SDCardDevice> EnumerateDevices()
        {
            var result = new List<SDCardDevice>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_DiskDrive Where MediaType = 'Removable Media'"))
                {
                    foreach (ManagementObject disk in searcher.Get())
                    {
                        var driveIndex = (uint)disk["Index"];
                        // Disks whose Index is 255 are skipped.
                        if (driveIndex == 255) continue;

                        var identifier = (string)disk["name"];
                        var model = (string)disk["Caption"];
                        long size = 0;
                        // A disk that cannot be opened, verified or measured is logged to the
                        // console and left out of the result instead of ending the enumeration.
                        try
                        {
                            VerifyDevice(driveIndex);
                            size = GetDiskLength(driveIndex);
                        }
                        catch (IOException ex)
                        {
                            Console.WriteLine(ex.Message);
                            continue;
                        }

                        var volumes = new List<string>();
                        foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                            foreach (ManagementBaseObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                                volumes.Add((string)logicalDisk["DeviceID"]);
                    
                        // With no lettered volume found through partitions, the fallback scans
                        // every Win32_Volume with DriveType 2 and keeps the Name of the last one
                        // lacking a drive letter. If none matches, volume stays null and null is
                        // added, which string.Join renders as an empty string.
                        if (volumes.Count < 1)
                        {
                            string volume = null;
                            using (var volumeSearcher = new ManagementObjectSearcher(@"Select * from Win32_Volume Where DriveType=2"))
                                foreach (ManagementObject removableDisk in volumeSearcher.Get())
                                {
                                    var driveLetter = (string)removableDisk["DriveLetter"];
                                    if (driveLetter == null) volume = (string)removableDisk["Name"];
                                }

                            volumes.Add(volume);
                        }

                        result.Add(new SDCardDevice(driveIndex, identifier, model, size, string.Join(", ", volumes.ToArray())));
                    }
                }
            }
            catch (ManagementException)
            { }

            return result;
        }

        #endregion // Public Methods

        #region Handle Methods

        /// <summary>
        /// The caller owns the returned handle and must dispose it. Failure raises ImageException
        /// with DiskOpen around an IOException holding the HRESULT.
        /// </summary>
        internal static SafeFileHandle OpenPhysicalDrive(uint driveIndex)
        {
            var filename = $@"\\.\PhysicalDrive{driveIndex}";

            var handle = NativeMethods.CreateFile(filename, EFileAccess.GenericAll,
                FileShare.ReadWrite, IntPtr.Zero,
                ECreationDisposition.OpenExisting, EFileAttributes.Device, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var exception = new IOException("Unable to open disk.", NativeMethods.GetHRForLastWin32Error());
                throw new ImageException(ImageErrorCode.DiskOpen, "Unable to open disk.", exception);
            }

            return handle;
        }

        /// <summary>
        /// Opens the volume behind a drive letter, such as \\.\E:, for the volume control calls.
        /// The caller owns and disposes the handle.
        /// </summary>
        internal static SafeFileHandle OpenVolume(char driveLetter)
        {
            var filename = $@"\\.\{driveLetter}:";
            var handle = NativeMethods.CreateFile(filename, EFileAccess.GenericAll,
                FileShare.ReadWrite, IntPtr.Zero,
                ECreationDisposition.OpenExisting, EFileAttributes.Normal, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var exception = new IOException("Unable to mount volume.", NativeMethods.GetHRForLastWin32Error());
                throw new ImageException(ImageErrorCode.VolumeOpen, "Unable to mount volume.", exception);
            }

            return handle;
        }

        /// <summary>
        /// Locking, dismounting and unlocking all take a handle from OpenVolume and throw
        /// IOException with the Win32 error text on failure.
        /// </summary>
        internal static void LockVolume(SafeFileHandle handle)
        {
            int bytesReturned = 0;
            bool lockVolumeResult = NativeMethods.DeviceIoControl(handle, EIOControlCode.FSCTL_LOCK_VOLUME,
                IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);

            if (!lockVolumeResult)
            {
                var suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                throw new IOException($"Unable to lock volume ({suffix}).", NativeMethods.GetHRForLastWin32Error());
            }
        }

        internal static void DismountVolume(SafeFileHandle handle)
        {
            int bytesReturned = 0;
            bool dismountResult = NativeMethods.DeviceIoControl(handle, EIOControlCode.FSCTL_DISMOUNT_VOLUME,
                 IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);

            if (!dismountResult)
            {
                var suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                throw new IOException($"Unable to dismount volume ({suffix}).", NativeMethods.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// Returns the DeviceIoControl result as is, so any failure of the call reads as not
        /// mounted.
        /// </summary>
        internal static bool IsVolumeMounted(SafeFileHandle handle)
        {
            int bytesReturned = 0;
            return NativeMethods.DeviceIoControl(handle, EIOControlCode.FSCTL_IS_VOLUME_MOUNTED,
                 IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);
        }

        internal static void UnlockVolume(SafeFileHandle handle)
        {
            int bytesReturned = 0;
            bool unlockVolumeResult = NativeMethods.DeviceIoControl(handle, EIOControlCode.FSCTL_UNLOCK_VOLUME,
                IntPtr.Zero, 0, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);

            if (!unlockVolumeResult)
            {
                var suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                throw new IOException($"Unable to unlock volume ({suffix}).", NativeMethods.GetHRForLastWin32Error());
            }
        }

        /// <summary>
        /// Static and shared by all callers and handles. Only WriteBlock sets it, and nothing
        /// resets it except ClearLastException.
        /// </summary>
        private static Exception _lastException;

        internal static Exception GetLastException()
        {
            return _lastException;
        }

        private static void SetLastException(Exception exception)
        {
            _lastException = exception;
        }

        internal static void ClearLastException()
        {
            SetLastException(null);
        }

        /// <summary>
        /// Records failures in _lastException instead of throwing, and a good write leaves an
        /// earlier exception in place. Each check overwrites the field, so a failed call with a
        /// short count leaves the size message.
        /// </summary>
        internal static void WriteBlock(SafeFileHandle handle, byte[] buffer, int count)
        {
            try
            {
                if (!NativeMethods.WriteFile(handle, buffer, count, out var bytesWritten, IntPtr.Zero))
                {
                    SetLastException(new IOException("Write failed", NativeMethods.GetHRForLastWin32Error()));
                }

                if (bytesWritten != count)
                {
                    SetLastException(new IOException("Write data size inconsistency"));
                }
            }
            catch (IOException ex)
            {
                SetLastException(new ImageException(ImageErrorCode.DiskWrite, "Device.WriteFile", ex));
            }
        }

        /// <summary>
        /// Throws IOException when ReadFile fails. Otherwise returns the bytes actually read, which
        /// can be fewer than count.
        /// </summary>
        internal static uint ReadBlock(SafeFileHandle handle, byte[] buffer, uint count)
        {
            if (!NativeMethods.ReadFile(handle, buffer, count, out var bytesRead, IntPtr.Zero))
            {
                string suffix = SystemErrorCodes.ToString(Marshal.GetLastWin32Error());
                throw new IOException($"Read failed ({suffix}).", NativeMethods.GetHRForLastWin32Error());
            }
            return bytesRead;
        }

        #endregion // Handle Methods
    }
}
