using System;

namespace SDCardLib.Native
{
    /// <summary>
    /// The attributes and flags passed to CreateFile.
    /// </summary>
    [Flags]
    internal enum EFileAttributes : uint
    {
        /// <summary>
        /// Reserved for devices.
        /// </summary>
        Device = 0x00000040,

        /// <summary>
        /// No other attribute set.
        /// </summary>
        Normal = 0x00000080
    }
}
