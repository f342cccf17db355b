using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Provides information about a completed file transfer.
    /// </summary>
    public class TransferCompletedEventArgs : System.EventArgs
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
        /// Gets the name of the file that was transferred.
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
        /// Gets the length of the file that was transferred.
        /// </summary>
        public long FileLength { get; private set; }

        /// <summary>
        /// Gets the number of times an error occurred while sending data or acknowledgements.
        /// </summary>
        public int ErrorCount { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="TransferCompletedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote endpoint involved in the file transfer.</param>
        /// <param name="direction">The direction of the file transfer.</param>
        /// <param name="filename">The name of the file that was transferred.</param>
        /// <param name="fileLength">The length of the file that was transferred.</param>
        /// <param name="errorCount">The number of times an error occurred while sending data or acknowledgements.</param>
        public TransferCompletedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, long fileLength, int errorCount)
        {
            // All values are stored as given; nothing checks that the endpoint or filename is
            // non-null.
            RemoteHost = remoteHost;
            Direction = direction;
            Filename = filename;
            // The length is not checked against zero or negative values, so a handler sees
            // whatever the caller supplied.
            FileLength = fileLength;
            // The error count is carried through unchanged and may be zero on a transfer that had
            // no failed sends.
            ErrorCount = errorCount;
        }
    }
}
