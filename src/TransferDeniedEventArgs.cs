using System;
using System.Net;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Provides information about a denied file transfer.
    /// </summary>
    public class TransferDeniedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the remote endpoint involved in the file transfer.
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
        /// Gets the reason why the file transfer was denied.
        /// </summary>
        public DenyReason Reason { get; private set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="TransferDeniedEventArgs"/> class.
        /// </summary>
        /// <param name="remoteHost">The remote endpoint involved in the file transfer.</param>
        /// <param name="direction">The direction of the file transfer.</param>
        /// <param name="filename">The name of the file that was transferred.</param>
        /// <param name="reason">The reason why the file transfer was denied.</param>
        public TransferDeniedEventArgs(IPEndPoint remoteHost, TransferDirection direction, string filename, DenyReason reason)
        {
            // Values are stored as given without validation, so the filename may be null or empty
            // if the request carried none.
            RemoteHost = remoteHost;
            Direction = direction;
            Filename = filename;
            // Reason is a DenyReason value rather than free text, so handlers can branch on it
            // directly.
            Reason = reason;
        }
    }
}
