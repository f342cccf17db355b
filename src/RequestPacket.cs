using System;
using System.Collections.Generic;
using System.Text;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents a read or write request packet.
    /// </summary>
    public abstract class RequestPacket : Packet
    {
        /// <summary>
        /// Gets the name of the file to transfer.
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
        /// Gets the mode that the file should be transferred in.
        /// </summary>
        public TransferMode Mode { get; private set; }

        /// <summary>
        /// Gets the options associated with this packet.
        /// </summary>
        public IDictionary<string, string> Options { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="RequestPacket"/> class.
        /// </summary>
        /// <param name="type">The type of request.</param>
        /// <param name="filename">The file to be read.</param>
        /// <param name="mode">The mode to transfer the file in.</param>
        public RequestPacket(RequestType type, string filename, TransferMode mode) : base(type == RequestType.Read ? Opcode.ReadRequest : Opcode.WriteRequest)
        {
            // The dictionary is created before the filename is read, so Options is never null on
            // this path.
            Options = new Dictionary<string, string>();

            // Paths should be absolute relative to the server's root directory
            // Therefore, by removing the leading slashes, cross-platform compatibility should be maintained
            if((filename.Length > 0 && (filename.IndexOf('\\', 0) == 0)) || filename.IndexOf('/', 0) == 0)
                Filename = filename.Substring(1);
            else
                Filename = filename;

            Mode = mode;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="RequestPacket"/> class.
        /// </summary>
        /// <param name="type">The type of request.</param>
        /// <param name="packet">The packet's byte data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
        /// <exception cref="InvalidPacketException">The packet data does not form a valid Request packet.</exception>
        public RequestPacket(RequestType type, byte[] packet) : base(type == RequestType.Read ? Opcode.ReadRequest : Opcode.WriteRequest)
        {
            if(packet == null)
                throw new ArgumentNullException("packet");

            // Request packet data is a collection of name-value pairs delimited by ascii zeroes
            var parts = Encoding.ASCII.GetString(packet).Split((char)0);

            // At least a filename and a mode are required. With the trailing terminator,
            // "file\0octet\0" splits into three parts.
            if(parts.Length < 2)
                throw new InvalidPacketException("The specified packet does not form a valid Request packet.");

            // Paths should be absolute relative to the server's root directory
            // Therefore, by removing the leading slashes, cross-platform compatibility should be maintained
            if((parts[0].Length > 0 && (parts[0].IndexOf('\\', 0) == 0)) || parts[0].IndexOf('/', 0) == 0)
                Filename = parts[0].Substring(1);
            else
                Filename = parts[0];

            try
            {
                // Mode matching is case-insensitive, so "OCTET" is accepted but is always written
                // back in lowercase.
                Mode = GetTransferMode(parts[1]);
            }
            catch(ArgumentException)
            {
                // The ArgumentException is rethrown as InvalidPacketException, so callers catch
                // only one packet error type.
                throw new InvalidPacketException(string.Format("Unknown transfer mode '{0}' requested.", parts[1]));
            }

            Options = new Dictionary<string, string>();

            // Pairs start after the filename and mode. The "- 1" bound drops the trailing empty
            // part and any name with no value.
            for(int i = 2; i < parts.Length - 1; i += 2)
            {
                // A repeated option name is reported as an invalid packet.
                if(Options.ContainsKey(parts[i]))
                    throw new InvalidPacketException(string.Format("Option '{0}' was specified more than once.", parts[i]));

                Options.Add(parts[i], parts[i + 1]);
            }
        }

        /// <summary>
        /// Adds a transfer options that is understood by both parties to a request packet.
        /// </summary>
        /// <param name="option">The option.</param>
        /// <param name="value">The option's value.</param>
        public void AddOption(string option, string value)
        {
            Options.Add(option, value);
        }

        /// <summary>
        /// Gets the transfer mode that is represented by the specified string.
        /// </summary>
        /// <param name="mode">The string that represents a transfer mode.</param>
        /// <returns>The transfer mode represented by the specified string.</returns>
        private TransferMode GetTransferMode(string mode)
        {
            // ToLowerInvariant keeps the match the same under every culture.
            switch(mode.ToLowerInvariant())
            {
                case "netascii":
                    return TransferMode.NetAscii;

                case "octet":
                    return TransferMode.Octet;

                case "mail":
                    return TransferMode.Mail;

                default:
                    throw new ArgumentException("The specified transfer mode is unknown.", "mode");
            }
        }

        /// <summary>
        /// Writes the packet's contents to the current data stream.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();
            Write(Filename);
            // GetModeString throws if Mode is not one of the three defined values.
            Write(Mode.GetModeString());

            foreach(var option in Options)
            {
                Write(option.Key);
                Write(option.Value);
            }
        }

        /// <summary>
        /// Enumerates the types of request packet.
        /// </summary>
        public enum RequestType
        {
            /// <summary>
            /// A read request.
            /// </summary>
            Read,

            /// <summary>
            /// A write request.
            /// </summary>
            Write
        }
    }
}
