namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Specifies the transfer mode used in a TFTP request.
    /// </summary>
    /// <remarks>
    /// Based on RFC 1350.
    /// </remarks>
    public enum TransferMode
    {
        /// <summary>
        /// 8-bit ASCII transfer mode.
        /// </summary>
        NetAscii,

        /// <summary>
        /// 8-bit binary file transfer mode.
        /// </summary>
        Octet,

        /// <summary>
        /// Mail transfer mode; unused, but specified in RFC 1350.
        /// </summary>
        Mail
    }
}
