using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Provides information about a started file transfer.
    /// </summary>
    public class TransferStartedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Gets the remote endpoint used in the file transfer.
        /// </summary>
        public IPEndPoint RemoteHost { get; private set; }

        /// <summary>
        /// Gets the direction of the file transfer.
        /// </summary>
        public TransferDirection Direction { get; private set; }

        /// <summary>
        /// Gets the name of the file that is being transferred.
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
        /// Gets the length of the file that is being transferred.
        /// </summary>
        /// <remarks>A file length of zero indicates that the length could not be determined when the event was raised.</remarks>
        public long FileLength { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="TransferStartedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote endpoint involved in the file transfer.</param>
        /// <param name="direction">The direction of the file transfer.</param>
        /// <param name="filename">The name of the file that is being transferred.</param>
        public TransferStartedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename)
        {
            // FileLength is not set on this path, so it stays at its default of zero, which the
            // remarks define as an unknown length.
            RemoteHost = remoteHost;
            Direction = direction;
            // No value is validated; a null filename is stored as is.
            Filename = filename;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="TransferStartedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote endpoint involved in the file transfer.</param>
        /// <param name="direction">The direction of the file transfer.</param>
        /// <param name="filename">The name of the file that is being transferred.</param>
        /// <param name="fileLength">The length of the file that is being transferred.</param>
        /// <remarks>A file length of zero indicates that the length could not be determined when the event was raised.</remarks>
        public TransferStartedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, long fileLength) : this(remoteHost, direction, filename)
        {
            // This runs after the chained constructor has set the other three properties, so only
            // the length is added here.
            FileLength = fileLength;
        }
    }
}
