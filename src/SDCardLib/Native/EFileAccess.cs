using System;

namespace SDCardLib.Native
{
    /// <summary>
    /// The access rights asked of CreateFile.
    /// </summary>
    [Flags]
    internal enum EFileAccess : uint
    {
        /// <summary>
        /// Reads the attributes only, enough to query a device without opening its medium.
        /// </summary>
        FILE_READ_ATTRIBUTES = 0x00000080,

        /// <summary>
        /// All access rights.
        /// </summary>
        GenericAll = 0x10000000
    }
}
