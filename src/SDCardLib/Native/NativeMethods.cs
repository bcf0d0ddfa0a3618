using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SDCardLib.Native
{
    /// <summary>
    /// The kernel32 device calls used to read and write physical drives and volumes. Every call
    /// sets the last Win32 error, which Marshal.GetLastWin32Error reads back.
    /// </summary>
    internal static class NativeMethods
    {
        #region kernel32

        /// <summary>
        /// Opens a file or a device such as "\\.\PhysicalDrive1" or "\\.\E:". On failure the
        /// returned handle is invalid.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, EFileAccess dwDesiredAccess,
            FileShare dwShareMode, IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition,
            EFileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Sends a control code to a device; the output is a single 64-bit value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle hDevice, EIOControlCode dwIoControlCode,
            IntPtr lpInBuffer, int nInBufferSize, ref long lpOutBuffer, int nOutBufferSize,
            ref int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Sends a control code to a device; the output buffer is passed as a pointer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle hDevice, EIOControlCode dwIoControlCode,
            IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize,
            ref int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Writes count bytes of buffer at the position of the handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, int nNumberOfBytesToWrite,
            out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// Reads up to count bytes into buffer from the position of the handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(SafeFileHandle hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        #endregion // kernel32

        #region Error Methods

        /// <summary>
        /// The HRESULT of the last Win32 error, as Marshal.GetHRForLastWin32Error gives it on
        /// Windows: 0x8007xxxx for the error code xxxx. Mono does not implement that call.
        /// </summary>
        internal static int GetHRForLastWin32Error()
        {
            int error = Marshal.GetLastWin32Error();
            return (error & 0x80000000) == 0x80000000 ? error : (error & 0x0000FFFF) | unchecked((int)0x80070000);
        }

        #endregion // Error Methods
    }
}
