using System;

namespace Melvetia.Networking.Tftp
{
    /// <summary>
    /// Provides extension methods for use by this library.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Gets a string representation of the specified <paramref name="transferMode"/> suitable for use in a read or write request.
        /// </summary>
        /// <param name="transferMode">The <see cref="TransferMode"/> that is to be represented.</param>
        /// <returns>A string representing the specified transfer mode.</returns>
        /// <exception cref="ArgumentException">The specified <paramref name="transferMode"/> was not recognised.</exception>
        public static string GetModeString(this TransferMode transferMode)
        {
            // The returned strings are the lowercase mode names written into request packets;
            // RequestPacket.GetTransferMode maps these same names back, so both must change
            // together.
            switch(transferMode)
            {
                case TransferMode.NetAscii:
                    return "netascii";

                case TransferMode.Octet:
                    return "octet";

                case TransferMode.Mail:
                    return "mail";

                default:
                    // Any value outside the three defined members, such as an integer cast to the
                    // enum, ends up here.
                    throw new ArgumentException("The specified transfer mode is unknown.", "transferMode");
            }
        }

        /// <summary>
        /// Resets the interval for the specified <paramref name="timer"/>.
        /// </summary>
        /// <param name="timer">The <see cref="System.Timers.Timer"/> whose interval is to be reset.</param>
        public static void Reset(this System.Timers.Timer timer)
        {
            // Stopping and then starting the timer restarts its countdown from the full interval;
            // the interval value itself is left unchanged.
            timer.Stop();
            timer.Start();
        }
    }
}
