using System.Collections.Generic;
using System.Globalization;

namespace HLKTXH9QA4SbjwOMbr
{
    /// <summary>
    /// Names the Win32 error codes that the device calls report, for use in error messages.
    /// </summary>
    internal static class SystemErrorCodes
    {
        #region Variables

        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 0, "ERROR_SUCCESS" },
            { 1, "ERROR_INVALID_FUNCTION" },
            { 2, "ERROR_FILE_NOT_FOUND" },
            { 3, "ERROR_PATH_NOT_FOUND" },
            { 5, "ERROR_ACCESS_DENIED" },
            { 6, "ERROR_INVALID_HANDLE" },
            { 15, "ERROR_INVALID_DRIVE" },
            { 19, "ERROR_WRITE_PROTECT" },
            { 21, "ERROR_NOT_READY" },
            { 23, "ERROR_CRC" },
            { 27, "ERROR_SECTOR_NOT_FOUND" },
            { 29, "ERROR_WRITE_FAULT" },
            { 30, "ERROR_READ_FAULT" },
            { 31, "ERROR_GEN_FAILURE" },
            { 32, "ERROR_SHARING_VIOLATION" },
            { 33, "ERROR_LOCK_VIOLATION" },
            { 38, "ERROR_HANDLE_EOF" },
            { 50, "ERROR_NOT_SUPPORTED" },
            { 87, "ERROR_INVALID_PARAMETER" },
            { 112, "ERROR_DISK_FULL" },
            { 1117, "ERROR_IO_DEVICE" },
            { 1167, "ERROR_DEVICE_NOT_CONNECTED" }
        };

        #endregion // Variables

        #region Public Methods

        /// <summary>
        /// Returns the name of a Win32 error code, for example ERROR_NOT_READY for 21, or the
        /// number itself when the code has no name here.
        /// </summary>
        internal static string ToString(int errorCode)
        {
            return Names.TryGetValue(errorCode, out var name) ? name : errorCode.ToString(CultureInfo.InvariantCulture);
        }

        #endregion // Public Methods
    }
}
