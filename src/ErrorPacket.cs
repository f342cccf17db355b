using System;
using System.Net;
using System.Text;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents an error packet.
    /// </summary>
    public class ErrorPacket : Packet
    {
        /// <summary>
        /// Gets the packet's error code.
        /// </summary>
        public ErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Gets the packet's error message.
        /// </summary>
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="ErrorPacket"/> class.
        /// </summary>
        /// <param name="errorCode">The packet's error code.</param>
        /// <param name="errorMessage">The packet's error message.</param>
        public ErrorPacket(ErrorCode errorCode, string errorMessage) : base(Opcode.Error)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="ErrorPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
        /// <exception cref="InvalidPacketException">The packet data does not form a valid Error packet.</exception>
        public ErrorPacket(byte[] packet) : base(Opcode.Error)
        {
            if(packet == null)
                throw new ArgumentNullException("packet");

            // Only the 2-byte error code is required, so a packet with no message is accepted and
            // leaves ErrorMessage null.
            if(packet.Length < 2)
                throw new InvalidPacketException("The specified packet data does not form a valid Error packet.");

            // The code arrives in network byte order; values above 32767 stay positive because of
            // the ushort cast.
            var errorCode = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));
            
            // An unknown code is mapped to Undefined instead of being rejected, so a peer's
            // unrecognised error code still parses.
            if(Enum.IsDefined(typeof(ErrorCode), errorCode))
                ErrorCode = (ErrorCode)errorCode;
            else
                ErrorCode = Tftp.ErrorCode.Undefined;
            
            // Null-terminated strings write the null as a zero byte
            // This also means that the number of bytes in the string doesn't equal the length of the string itself
            int errorMessageLength = packet.Length - 3;

            if(errorMessageLength > 0)
                ErrorMessage = Encoding.ASCII.GetString(packet, 2, errorMessageLength);
        }

        /// <summary>
        /// Writes the packet's contents to the current data stream.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();
            Write((ushort)ErrorCode);
            // Write(string) appends its own zero terminator.
            Write(ErrorMessage);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return string.Format("ErrorPacket - Error code {0}, Error message {1}", ErrorCode.ToString(), ErrorMessage);
        }
    }
}
