using System;
using System.Text;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents a write request packet.
    /// </summary>
    public class WriteRequestPacket : RequestPacket
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="WriteRequestPacket"/> class.
        /// </summary>
        /// <param name="filename">The file to be written.</param>
        /// <param name="mode">The mode to transfer the file in.</param>
        public WriteRequestPacket(string filename, TransferMode mode) : base(RequestType.Write, filename, mode)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="WriteRequestPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
        /// <exception cref="InvalidPacketException">The packet data does not form a valid Request packet.</exception>
        public WriteRequestPacket(byte[] packet) : base(RequestType.Write, packet)
        {
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Options is created by both base constructors, so Count is always safe to read here.
            if(Options.Count > 0)
            {
                var options = new StringBuilder();

                foreach(var option in Options)
                {
                    options.Append(option.Key).Append('=').Append(option.Value).AppendLine();
                }

                // Mode prints as the enum name, not the lowercase name that is written to the
                // wire.
                return string.Format("WriteRequestPacket - Filename {0}, Mode {1}, Options {2}", Filename, Mode.ToString(), options);
            }

            return string.Format("WriteRequestPacket - Filename {0}, Mode {1}, No options specified", Filename, Mode.ToString());
        }
    }
}
