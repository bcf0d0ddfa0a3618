namespace SDCardLib.Native
{
    /// <summary>
    /// What CreateFile does when the file or device exists or not.
    /// </summary>
    internal enum ECreationDisposition : uint
    {
        /// <summary>
        /// Opens only what exists, and fails otherwise.
        /// </summary>
        OpenExisting = 3
    }
}
