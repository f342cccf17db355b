using System;
using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents an Ack (Acknowledgment) packet.
    /// </summary>
    public class AckPacket : Packet
    {
        /// <summary>
        /// Gets the block number within the data transfer that this packet represents.
        /// </summary>
        public ushort BlockNumber { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="AckPacket"/> class.
        /// </summary>
        /// <param name="blockNumber">The block number within the data transfer that this packet represents.</param>
        public AckPacket(ushort blockNumber) : base(Opcode.Acknowledgment)
        {
            BlockNumber = blockNumber;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="AckPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
        /// <exception cref="InvalidPacketException">The packet data does not form a valid Ack packet.</exception>
        public AckPacket(byte[] packet) : base(Opcode.Acknowledgment)
        {
            if(packet == null)
                throw new ArgumentNullException("packet");

            // The opcode has already been removed by Packet.FromArray, so only the 2-byte block
            // number is expected; any other length is rejected.
            if(packet.Length != 2)
                throw new InvalidPacketException("The specified packet data does not form a valid Ack packet.");

            // The block number arrives big-endian. For example, bytes 0x00 0x05 give block 5 on a
            // little-endian host, and the cast to ushort keeps blocks above 32767 positive.
            BlockNumber = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));
        }

        /// <summary>
        /// Writes the packet's contents to the current data stream.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();
            // Write(ushort) converts to network byte order, which matches the parsing constructor.
            Write(BlockNumber);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return string.Format("AckPacket - Block number {0}", BlockNumber);
        }
    }
}
