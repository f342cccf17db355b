namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents the direction of a data transfer, relative to the TFTP server.
    /// </summary>
    public enum TransferDirection
    {
        /// <summary>
        /// The server is receiving a file.
        /// </summary>
        Incoming,

        /// <summary>
        /// The server is sending a file.
        /// </summary>
        Outgoing
    }
}
