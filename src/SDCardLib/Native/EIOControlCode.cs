namespace SDCardLib.Native
{
    /// <summary>
    /// The control codes sent with DeviceIoControl.
    /// </summary>
    internal enum EIOControlCode : uint
    {
        /// <summary>
        /// Returns the length of a disk in bytes.
        /// </summary>
        IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C,

        /// <summary>
        /// Fails when the device has no medium, such as a card reader without a card.
        /// </summary>
        StorageCheckVerify2 = 0x002D0800,

        /// <summary>
        /// Locks a volume for exclusive access.
        /// </summary>
        FSCTL_LOCK_VOLUME = 0x00090018,

        /// <summary>
        /// Releases a locked volume.
        /// </summary>
        FSCTL_UNLOCK_VOLUME = 0x0009001C,

        /// <summary>
        /// Dismounts the file system of a volume.
        /// </summary>
        FSCTL_DISMOUNT_VOLUME = 0x00090020,

        /// <summary>
        /// Succeeds when a file system is mounted on the volume.
        /// </summary>
        FSCTL_IS_VOLUME_MOUNTED = 0x00090028
    }
}
