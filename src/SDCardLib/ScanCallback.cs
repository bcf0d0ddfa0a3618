namespace SDCardLib
{
    /// <summary>
    /// Wraps SDCard.ScanForSdCards, so that the scan can be started asynchronously.
    /// </summary>
    internal delegate void ScanCallback();
}
