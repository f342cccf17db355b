using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Provides information about the progress of a file transfer.
    /// </summary>
    public class TransferProgressChangedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Gets the remote endpoint involved in the file transfer.
        /// </summary>
        public IPEndPoint RemoteHost { get; private set; }

        /// <summary>
        /// Gets the number of bytes transferred so far.
        /// </summary>
        public long TransferredBytes { get; private set; }

        /// <summary>
        /// Gets the number of times an error occurred while sending data or acknowledgements.
        /// </summary>
        public int ErrorCount { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="TransferProgressChangedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote endpoint involved in the file transfer.</param>
        /// <param name="transferredBytes">The number of bytes transferred so far.</param>
        /// <param name="errorCount">The number of times an error occurred while sending data or acknowledgements.</param>
        public TransferProgressChangedEventArgs(IPEndPoint remoteHost, long transferredBytes, int errorCount)
        {
            // The endpoint is stored without a null check.
            RemoteHost = remoteHost;
            // The byte count is a running total supplied by the caller, not a delta since the
            // previous event.
            TransferredBytes = transferredBytes;
            // The error count is cumulative for the transfer and is not reset between progress
            // events.
            ErrorCount = errorCount;
        }
    }
}
