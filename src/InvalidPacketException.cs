using System;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Represents an exception where a packet was invalid.
    /// </summary>
    public class InvalidPacketException : Exception
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="InvalidPacketException"/> class.
        /// </summary>
        public InvalidPacketException()
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="InvalidPacketException"/> class with the specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public InvalidPacketException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="InvalidPacketException"/> class with the specified error message and inner exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of this exception.</param>
        public InvalidPacketException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
