/*
 * Test fixture that runs a real server on loopback and drives it by hand. The constructor builds
 * the folders, points TMPDIR at the inner one, picks a port and starts the server, then opens the
 * client socket. Send and Receive carry encoded packets, Download and Upload run whole transfers
 * over them, and WaitForEvent polls the queue the server's handlers fill. Dispose undoes the setup
 * in reverse: server, socket, TMPDIR, folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Melvetia.Networking.Tftp.Tests
{
    /// <summary>
    /// A TftpServer on 127.0.0.1 and a free high port over a new temporary folder, with a UdpClient
    /// that speaks to it through the library's packet classes, and the events the server raised.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public DirectoryInfo Root { get; private set; }

        /// <summary>
        /// The folder that TMPDIR points at while the server runs, where uploads are spooled.
        /// </summary>
        public DirectoryInfo Temp { get; private set; }

        /// <summary>
        /// Read when the fixture is created, before the constructor overwrites TMPDIR, so Dispose
        /// can restore it; a null value makes SetEnvironmentVariable remove the variable.
        /// </summary>
        private readonly string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");

        public TftpServer Server { get; private set; }

        public IPEndPoint ServerEndPoint { get; private set; }

        public UdpClient Client { get; private set; }

        /// <summary>
        /// Read from the bound socket each time, so it gives the port the operating system chose.
        /// </summary>
        public IPEndPoint ClientEndPoint { get { return (IPEndPoint)this.Client.Client.LocalEndPoint; } }

        /// <summary>
        /// Handlers enqueue while tests enumerate; a ConcurrentQueue enumerates over a snapshot, so
        /// reading during writes does not throw.
        /// </summary>
        public ConcurrentQueue<EventArgs> Events { get; private set; }

        public TestServer(int timeoutInterval = 5000, byte retryCount = 5)
        {
            this.Root = Directory.CreateTempSubdirectory("tftp-tests-");
            this.Temp = this.Root.CreateSubdirectory("temp");
            // TMPDIR is process-wide and is set before the server is created.
            Environment.SetEnvironmentVariable("TMPDIR", this.Temp.FullName);
            int port;
            // Binding to port 0 lets the operating system choose a free port; the probe is
            // disposed so the server can bind the same port next.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }

            this.ServerEndPoint = new IPEndPoint(IPAddress.Loopback, port);
            this.Server = new TftpServer(this.Root, IPAddress.Loopback, port, timeoutInterval, retryCount);
            this.Server.ReadAccess = true;
            this.Server.WriteAccess = true;
            this.Events = new ConcurrentQueue<EventArgs>();
            this.Server.TransferStarted += (sender, e) => this.Events.Enqueue(e);
            this.Server.TransferProgressChanged += (sender, e) => this.Events.Enqueue(e);
            this.Server.TransferCompleted += (sender, e) => this.Events.Enqueue(e);
            this.Server.TransferAborted += (sender, e) => this.Events.Enqueue(e);
            this.Server.TransferDenied += (sender, e) => this.Events.Enqueue(e);

            this.Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Receive gives up after 3000 ms with a SocketException, failing the test instead of
            // hanging.
            this.Client.Client.ReceiveTimeout = 3000;
        }

        public byte[] WriteFile(string name, int length)
        {
            var bytes = new byte[length];
            // Seeding with the length makes the content repeatable: two files of equal length get
            // identical bytes.
            new Random(length).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(this.Root.FullName, name), bytes);
            return bytes;
        }

        public void Send(Packet packet, IPEndPoint to = null)
        {
            this.Send(packet.ToArray(), to);
        }

        public void Send(byte[] bytes, IPEndPoint to = null)
        {
            // Without a target, packets go to the listening endpoint; later transfer packets are
            // sent to whatever endpoint answered.
            this.Client.Send(bytes, bytes.Length, to ?? this.ServerEndPoint);
        }

        public T Receive<T>(out IPEndPoint from) where T : Packet
        {
            // Receive replaces this value with the sender's endpoint.
            from = new IPEndPoint(IPAddress.Any, 0);
            // IsAssignableFrom lets Receive<Packet> accept any kind, while a specific T fails on,
            // say, an ErrorPacket.
            return Assert.IsAssignableFrom<T>(Packet.FromArray(this.Client.Receive(ref from)));
        }

        public T Receive<T>() where T : Packet
        {
            IPEndPoint from;
            return this.Receive<T>(out from);
        }

        /// <summary>
        /// Waits up to five seconds for the count-th event of type T.
        /// </summary>
        public T WaitForEvent<T>(int count = 1) where T : EventArgs
        {
            // 100 polls of 50 ms give the five seconds; if fewer than count events have arrived by
            // then, ElementAt throws.
            for (int i = 0; i < 100 && this.Events.OfType<T>().Count() < count; i++)
            {
                Thread.Sleep(50);
            }

            return this.Events.OfType<T>().ElementAt(count - 1);
        }

        /// <summary>
        /// Reads a file by RRQ, acknowledging every block, and returns the blocks received.
        /// </summary>
        public List<DataPacket> Download(ReadRequestPacket request, int blockSize, out IPEndPoint transfer)
        {
            var blocks = new List<DataPacket>();
            this.Send(request);
            // A request with options is answered by an OACK first, which the client confirms with
            // ACK 0 before data starts at block 1.
            if (request.Options.Count > 0)
            {
                this.Receive<OAckPacket>(out transfer);
                this.Send(new AckPacket(0), transfer);
            }

            // Stops at the first block shorter than blockSize or with null data; 1024 bytes at
            // blockSize 512 give blocks of 512, 512 and an empty third.
            do
            {
                blocks.Add(this.Receive<DataPacket>(out transfer));
                // Blocks must arrive numbered 1, 2, 3 in order, each acknowledged before the next
                // receive.
                Assert.Equal(blocks.Count, blocks[blocks.Count - 1].BlockNumber);
                this.Send(new AckPacket((ushort)blocks.Count), transfer);
            }
            while (blocks[blocks.Count - 1].Data != null && blocks[blocks.Count - 1].Data.Length == blockSize);

            return blocks;
        }

        /// <summary>
        /// Writes a file by WRQ and returns the server's answer to the request.
        /// </summary>
        public Packet Upload(WriteRequestPacket request, byte[] data, int blockSize)
        {
            IPEndPoint transfer;
            this.Send(request);
            // The first answer, whatever its kind, is returned unchanged, and its sender endpoint
            // is where all data blocks go.
            Packet answer = this.Receive<Packet>(out transfer);
            // The test uses <=, so an exact multiple ends with an empty block: 1024 bytes at 512
            // send blocks 1 and 2 full and block 3 empty, and stop before block 4 since 1536 >
            // 1024.
            for (ushort block = 1; (block - 1) * blockSize <= data.Length; block++)
            {
                this.Send(new DataPacket(block, data.Skip((block - 1) * blockSize).Take(blockSize).ToArray()), transfer);
                // The ACK is accepted from any sender, but its number must match the block just
                // sent.
                Assert.Equal(block, this.Receive<AckPacket>().BlockNumber);
            }

            return answer;
        }

        public void Dispose()
        {
            // The folder is deleted last, recursively, taking the temp subfolder with it.
            this.Server.Stop();
            this.Client.Dispose();
            Environment.SetEnvironmentVariable("TMPDIR", this.oldTemp);
            this.Root.Delete(true);
        }
    }
}
