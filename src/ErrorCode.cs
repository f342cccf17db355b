namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Specifies the error type in a TFTP error packet.
    /// </summary>
    /// <remarks>
    /// Based on RFC 1350.
    /// </remarks>
    public enum ErrorCode : ushort
    {
        /// <summary>
        /// Not defined. Sometimes used to specify a "custom" or "unknown" error.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// File not found.
        /// </summary>
        FileNotFound,

        /// <summary>
        /// Access violation.
        /// </summary>
        AccessViolation,

        /// <summary>
        /// Disk full or allocation exceeded.
        /// </summary>
        DiskFullOrAllocationExceeded,

        /// <summary>
        /// Illegal TFTP operation.
        /// </summary>
        IllegalTFTPOperation,

        /// <summary>
        /// Unknown transfer ID.
        /// </summary>
        UnknownTransferID,

        /// <summary>
        /// File already exists.
        /// </summary>
        FileAlreadyExists,

        /// <summary>
        /// No such user.
        /// </summary>
        NoSuchUser
    }
}
