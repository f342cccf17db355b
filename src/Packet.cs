using System;
using System.IO;
using System.Net;
using System.Text;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents a basic TFTP packet.
    /// </summary>
    public abstract class Packet
    {
        /// <summary>
        /// The opcode is fixed at construction and written as the first two bytes of every
        /// serialised packet.
        /// </summary>
        private readonly Opcode opcode;
        private MemoryStream data;
        private BinaryWriter dataWriter;

        /// <summary>
        /// Gets the packet's opcode.
        /// </summary>
        /// <remarks>The opcode is a 16-bit unsigned integer value that indicates the type of the packet.</remarks>
        public Opcode Opcode
        {
            get { return opcode; }
        }

        /// <summary>
        /// Gets the binary writer associated with the packet.
        /// </summary>
        private BinaryWriter DataWriter
        {
            get { return dataWriter; }
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="Packet"/> class.
        /// </summary>
        /// <param name="opcode">The packet's opcode.</param>
        public Packet(Opcode opcode)
        {
            this.opcode = opcode;
        }

        /// <summary>
        /// Ensures that the BinaryWriter used to write to the data stream does exist.
        /// </summary>
        private void EnsureDataWriter()
        {
            // The stream and writer are created lazily, so Write calls made outside ToArray still
            // have somewhere to go.
            if(data == null)
                data = new MemoryStream();

            if(dataWriter == null)
                dataWriter = new BinaryWriter(data);
        }

        /// <summary>
        /// Writes a string to the current data stream.
        /// </summary>
        /// <param name="value">The string to write to the current data stream.</param>
        protected void Write(string value)
        {
            EnsureDataWriter();

            // Characters outside ASCII are encoded by Encoding.ASCII as '?', so non-ASCII
            // filenames and options do not round-trip.
            var bytes = Encoding.ASCII.GetBytes(value);
            DataWriter.Write(bytes);
            // The zero terminator is what the parsers split on, so a string containing '\0' would
            // be read back as extra fields.
            DataWriter.Write((byte)0x00); // Strings are null terminated
        }

        /// <summary>
        /// Writes an array of bytes to the current data stream.
        /// </summary>
        /// <param name="value">The array of bytes to write to the current data stream.</param>
        protected void Write(byte[] value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes an unsigned 8-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The byte to write to the current data stream.</param>
        protected void Write(byte value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes a signed 8-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The signed byte to write to the current data stream.</param>
        protected void Write(sbyte value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes an unsigned 16-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The unsigned 16-bit integer to write to the current data stream.</param>
        protected void Write(ushort value)
        {
            EnsureDataWriter();
            // Only the 16-bit overload converts to network byte order; the other numeric overloads
            // write in BinaryWriter's little-endian order.
            DataWriter.Write((ushort)IPAddress.HostToNetworkOrder((short)value));
        }

        /// <summary>
        /// Writes an unsigned 32-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The unsigned 32-bit integer to write to the current data stream.</param>
        protected void Write(uint value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes an unsigned 64-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The unsigned 64-bit integer to write to the current data stream.</param>
        protected void Write(ulong value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes a signed 16-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The signed 16-bit integer to write to the current data stream.</param>
        protected void Write(short value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes a signed 32-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The signed 32-bit integer to write to the current data stream.</param>
        protected void Write(int value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes a signed 64-bit integer to the current data stream.
        /// </summary>
        /// <param name="value">The signed 64-bit integer to write to the current data stream.</param>
        protected void Write(long value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes a 4-byte floating point value to the current data stream.
        /// </summary>
        /// <param name="value">The floating point value to write to the current data stream.</param>
        protected void Write(float value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Writes an 8-byte floating point value to the current data stream.
        /// </summary>
        /// <param name="value">The floating point value to write to the current data stream.</param>
        protected void Write(double value)
        {
            EnsureDataWriter();
            DataWriter.Write(value);
        }

        /// <summary>
        /// Serializes the current packet object as a byte array.
        /// </summary>
        /// <returns>A byte array representing the current packet object.</returns>
        public virtual byte[] ToArray()
        {
            // A fresh stream is created on each call, so calling ToArray repeatedly never
            // accumulates earlier output.
            data = new MemoryStream();
            dataWriter = new BinaryWriter(data);
            // Derived classes call base.WriteContents first, so the opcode always comes before the
            // fields.
            WriteContents();

            // The data stream is saved as an array here, rather than as a field, to allow further modifications to it
            return data.ToArray();
        }

        /// <summary>
        /// Creates a specific packet from an array of bytes.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        /// <returns>A packet for the specified data.</returns>
        /// <exception cref="InvalidPacketException">An invalid packet was detected.</exception>
        public static Packet FromArray(byte[] packet)
        {
            if(packet == null)
                throw new ArgumentNullException("packet");

            // Two bytes are the minimum because the opcode is a 16-bit value.
            if(packet.Length < 2)
                throw new InvalidPacketException("No opcode was present.");

            var opcodeCode = (ushort)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(packet, 0));

            // Enum.IsDefined is given a ushort, which matches the enum's underlying type only if
            // Opcode is declared as ushort; otherwise it throws ArgumentException.
            if(!Enum.IsDefined(typeof(Opcode), opcodeCode))
                throw new InvalidPacketException(string.Format("An unrecognised opcode '{0}' was detected.", opcodeCode));

            var opcode = (Opcode)opcodeCode;
            byte[] packetData = new byte[0];

            // A packet consisting only of an opcode leaves packetData empty, which the length checks
            // of the type constructors then reject with InvalidPacketException (an OACK reads it as
            // no options).
            if(packet.Length > 2)
            {
                // For example, a 4-byte Ack packet yields a 2-byte payload holding only the block
                // number.
                packetData = new byte[packet.Length - 2]; // Packet data excludes the initial opcode
                Buffer.BlockCopy(packet, 2, packetData, 0, packet.Length - 2);
            }

            switch(opcode)
            {
                case Opcode.ReadRequest:
                    return new ReadRequestPacket(packetData);

                case Opcode.WriteRequest:
                    return new WriteRequestPacket(packetData);

                case Opcode.Data:
                    return new DataPacket(packetData);

                case Opcode.Acknowledgment:
                    return new AckPacket(packetData);

                case Opcode.Error:
                    return new ErrorPacket(packetData);

                case Opcode.OptionAcknowledgment:
                    return new OAckPacket(packetData);

                default:
                    throw new InvalidPacketException("An unknown opcode was specified.");
            }
        }

        /// <summary>
        /// Writes the packet's contents to the current data stream.
        /// </summary>
        protected virtual void WriteContents()
        {
            Write((ushort)opcode);
        }
    }
}
