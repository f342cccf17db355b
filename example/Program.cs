/*
 * Takes a folder and a port from the command line, serves that folder over TFTP with reads and
 * writes both enabled, and prints one console line for each transfer event. The main thread waits
 * for Enter, then stops the server and exits with code 0.
 */
using System;
using System.IO;
using Melvetia.Networking.Tftp;

namespace Example
{
    /// <summary>
    /// Serves a folder over TFTP and prints the server's events: dotnet run --project example -- ROOT PORT
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are required; any other count prints usage to standard error
            // and exits with code 1 before a server is built.
            if(args.Length != 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project example -- ROOT PORT");
                return 1;
            }

            // A port that is not an integer makes int.Parse throw a FormatException here, so the
            // program ends before any handler is attached.
            var server = new TftpServer(new DirectoryInfo(args[0]), int.Parse(args[1]), 1000);
            server.ReadAccess = true;
            server.WriteAccess = true;

            // Each handler only prints, and every line starts with the remote host so that lines
            // from transfers running at the same time can be told apart.
            server.TransferStarted += (sender, e) => Console.WriteLine("TransferStarted: {0} {1} {2}, {3} bytes", e.RemoteHost, e.Direction, e.Filename, e.FileLength);
            server.TransferProgressChanged += (sender, e) => Console.WriteLine("TransferProgressChanged: {0} {1} bytes, {2} errors", e.RemoteHost, e.TransferredBytes, e.ErrorCount);
            server.TransferCompleted += (sender, e) => Console.WriteLine("TransferCompleted: {0} {1} {2}, {3} bytes, {4} errors", e.RemoteHost, e.Direction, e.Filename, e.FileLength, e.ErrorCount);
            server.TransferAborted += (sender, e) => Console.WriteLine("TransferAborted: {0} {1} {2}, {3}", e.RemoteHost, e.Direction, e.Filename, e.Reason);
            server.TransferDenied += (sender, e) => Console.WriteLine("TransferDenied: {0} {1} {2}, {3}", e.RemoteHost, e.Direction, e.Filename, e.Reason);

            Console.WriteLine("Serving {0} on port {1}. Press Enter to stop.", args[0], args[1]);
            // Main blocks here while the server keeps answering requests, so events print as they
            // arrive; Stop runs only after Enter.
            Console.ReadLine();
            server.Stop();
            return 0;
        }
    }
}
