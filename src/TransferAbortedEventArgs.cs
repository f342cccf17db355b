using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Provides information about an aborted file transfer.
    /// </summary>
    public class TransferAbortedEventArgs : System.EventArgs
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
        /// Gets the name of the file that was aborted.
        /// </summary>
        public string Filename { get; private set; }

        /// <summary>
        /// Gets the reason why the file transfer was aborted.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="TransferAbortedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote endpoint involved in the file transfer.</param>
        /// <param name="direction">The direction of the file transfer.</param>
        /// <param name="filename">The name of the file that was aborted.</param>
        /// <param name="reason">The reason why the file transfer was aborted.</param>
        public TransferAbortedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, string reason)
        {
            // Each value is stored exactly as given, with no null checks, so a handler may receive
            // a null endpoint, filename or reason if the caller passed one.
            RemoteHost = remoteHost;
            // Direction is not validated against the enum, so any integer cast to
            // TransferDirection is kept as is.
            Direction = direction;
            Filename = filename;
            Reason = reason;
        }
    }
}
