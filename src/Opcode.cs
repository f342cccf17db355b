namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Specifies the TFTP opcode in a TFTP request.
    /// </summary>
    /// <remarks>
    /// Based on RFC 1350.
    /// </remarks>
    public enum Opcode : ushort
    {
        /// <summary>
        /// The client is making a read request.
        /// </summary>
        ReadRequest = 1,

        /// <summary>
        /// The client is making a write request.
        /// </summary>
        WriteRequest,

        /// <summary>
        /// A data (file content) packet.
        /// </summary>
        Data,

        /// <summary>
        /// An acknowledgment packet.
        /// </summary>
        Acknowledgment,

        /// <summary>
        /// An error message packet.
        /// </summary>
        Error,

        /// <summary>
        /// An option acknowledgment packet.
        /// </summary>
        /// <remarks>
        /// Appended in RFC 2348.
        /// </remarks>
        OptionAcknowledgment
    }
}
