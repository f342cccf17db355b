using System;
using System.Collections.Generic;
using System.Text;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents an option acknowledgment packet.
    /// </summary>
    public class OAckPacket : Packet
    {
        /// <summary>
        /// Gets the options associated with this packet.
        /// </summary>
        public IDictionary<string, string> Options { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="OAckPacket"/> class.
        /// </summary>
        public OAckPacket() : this(new Dictionary<string, string>())
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="OAckPacket"/> class.
        /// </summary>
        /// <param name="options">A set of transfer options.</param>
        public OAckPacket(IDictionary<string, string> options) : base(Opcode.OptionAcknowledgment)
        {
            Options = options;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="OAckPacket"/> class.
        /// </summary>
        /// <param name="packet">The packet's byte data.</param>
        public OAckPacket(byte[] packet) : this()
        {
            // A null packet is allowed here and produces an empty option set, unlike the other
            // parsing constructors, which throw.
            if(packet != null)
            {
                // Packet data is a collection of name-value pairs delimited by ascii zeroes
                var parts = Encoding.ASCII.GetString(packet).Split((char)0);

                Options = new Dictionary<string, string>();

                // The bound "parts.Length - 1" drops the trailing empty element and any name that
                // has no value.
                for(int i = 0; i < parts.Length - 1; i += 2)
                {
                    // A repeated option name is reported as an invalid packet.
                    if(Options.ContainsKey(parts[i]))
                        throw new InvalidPacketException(string.Format("Option '{0}' was specified more than once.", parts[i]));

                    Options.Add(parts[i], parts[i + 1]);
                }
            }
        }

        /// <summary>
        /// Adds a transfer options that is understood by both parties to an option acknowledgment packet.
        /// </summary>
        /// <param name="option">The option.</param>
        /// <param name="value">The option's value.</param>
        public void AddOption(string option, string value)
        {
            // Adding an option name that already exists throws ArgumentException.
            Options.Add(option, value);
        }

        /// <summary>
        /// Writes the packet's contents to the current data stream.
        /// </summary>
        protected override void WriteContents()
        {
            base.WriteContents();

            foreach(var option in Options)
            {
                // Each key and each value is written with its own zero terminator, which matches
                // the split in the parsing constructor.
                Write(option.Key);
                Write(option.Value);
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            if(Options.Count > 0)
            {
                var options = new StringBuilder();

                foreach(var option in Options)
                {
                    // AppendLine leaves a trailing newline at the end of the formatted text.
                    options.Append(option.Key).Append('=').Append(option.Value).AppendLine();
                }

                return string.Format("OAckPacket - Options {0}", options);
            }

            return "OAckPacket - No options specified";
        }
    }
}
