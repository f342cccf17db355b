namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Indicates why a TFTP transfer was denied.
    /// </summary>
    public enum DenyReason
    {
        /// <summary>
        /// Read access was denied.
        /// </summary>
        ReadAccessDenied,

        /// <summary>
        /// Write access was denied.
        /// </summary>
        WriteAccessDenied,

        /// <summary>
        /// File wasn't found on this server.
        /// </summary>
        FileNotFound,

        /// <summary>
        /// Filename is invalid.
        /// </summary>
        InvalidFilename,

        /// <summary>
        /// Block size option negotiation failed; remote block size is less than
        /// 8 bytes.
        /// </summary>
        BlockSizeTooSmall,

        /// <summary>
        /// Out of disk space.
        /// </summary>
        OutOfSpace,

        /// <summary>
        /// Unable to write to disk (e.g. corrupt partition).
        /// </summary>
        UnableToWrite
    }
}
