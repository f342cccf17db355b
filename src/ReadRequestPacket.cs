using System;
using System.Text;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents a read request packet.
    /// </summary>
    public class ReadRequestPacket : RequestPacket
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="ReadRequestPacket"/> class.
        /// </summary>
        /// <param name="filename">The file to be read.</param>
        /// <param name="mode">The mode to transfer the file in.</param>
        public ReadRequestPacket(string filename, TransferMode mode) : base(RequestType.Read, filename, mode)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="ReadRequestPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="packet"/> is null.</exception>
        /// <exception cref="InvalidPacketException">The packet data does not form a valid Request packet.</exception>
        public ReadRequestPacket(byte[] packet) : base(RequestType.Read, packet)
        {
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Options is filled in by both RequestPacket constructors, so it is not null here.
            if(Options.Count > 0)
            {
                var options = new StringBuilder();

                foreach(var option in Options)
                {
                    options.Append(option.Key).Append('=').Append(option.Value).AppendLine();
                }

                // Each option line ends with a newline, so the string spans several lines.
                return string.Format("ReadRequestPacket - Filename {0}, Mode {1}, Options {2}", Filename, Mode.ToString(), options);
            }

            return string.Format("ReadRequestPacket - Filename {0}, Mode {1}, No options specified", Filename, Mode.ToString());
        }
    }
}
