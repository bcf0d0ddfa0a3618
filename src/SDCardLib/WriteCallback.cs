namespace SDCardLib
{
    /// <summary>
    /// Wraps SDCard.WriteImage for an image held in memory, so that the write can be started
    /// asynchronously.
    /// </summary>
    internal delegate void WriteCallback(SDCardDevice sdcard, byte[] imageFileBytes);
}
