using System;
using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents a data packet.
    /// </summary>
    public class DataPacket : Packet
    {
        /// <summary>
        /// Gets the packet's block number within the data transfer session.
        /// </summary>
        public ushort BlockNumber { get; private set; }

        /// <summary>
        /// Gets the packet's data.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="DataPacket"/> class.
        /// </summary>
        /// <param name="blockNumber">The packet's block number.</param>
        /// <param name="data">The packet's data.</param>
        public DataPacket(ushort blockNumber, byte[] data) : base(Opcode.Data)
        {
            BlockNumber = blockNumber;
            Data = data;
        }
        
        /// <summary>
        /// Initialises a new instance of the <see cref="DataPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
        /// <exception cref="InvalidPacketException">The packet data does not form a valid Data packet.</exception>
        public DataPacket(byte[] packet) : base(Opcode.Data)
        {
            if(packet == null)
                throw new ArgumentNullException("packet");
            
            // Input excludes the opcode, so 2 bytes is the minimum: a block number followed by no
            // data.
            if(packet.Length < 2)
                throw new InvalidPacketException("The specified packet data does not form a valid Data packet.");

            BlockNumber = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));
            int dataLength = packet.Length - 2;

            // A packet with exactly 2 bytes leaves Data null rather than an empty array, so
            // callers must handle null for an empty final block.
            if(dataLength > 0)
            {
                var data = new byte[dataLength];
                Buffer.BlockCopy(packet, 2, data, 0, dataLength);
                // The payload is copied, so the new array does not share storage with the input
                // buffer.
                Data = data;
            }
        }

        /// <summary>
        /// Writes the packet's contents to the current data stream.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();
            Write(BlockNumber);

            // Data is skipped when null, so the block is written with no payload.
            if(Data != null)
                Write(Data);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return string.Format("DataPacket - Block number {0}, Data length {1} bytes", BlockNumber, Data != null ? Data.Length : 0);
        }
    }
}
