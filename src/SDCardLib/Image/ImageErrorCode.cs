namespace SDCardLib.Image
{
    /// <summary>
    /// Tells which step of reading an image or writing it to a card raised an ImageException.
    /// </summary>
    internal enum ImageErrorCode
    {
        /// <summary>
        /// The image file could not be opened.
        /// </summary>
        ImageFileOpen,

        /// <summary>
        /// The image file or buffer could not be read.
        /// </summary>
        ImageFileRead,

        /// <summary>
        /// The physical drive of the card could not be opened.
        /// </summary>
        DiskOpen,

        /// <summary>
        /// The volume of the card could not be opened by its drive letter.
        /// </summary>
        VolumeOpen,

        /// <summary>
        /// A block could not be written to the physical drive.
        /// </summary>
        DiskWrite,

        /// <summary>
        /// The copy of the image onto the card failed.
        /// </summary>
        Writing_to_the_SD_Card_failed
    }
}
