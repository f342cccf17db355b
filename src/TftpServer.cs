namespace Melvetia.Networking.Tftp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Timers;

    /// <summary>
    /// The server for the Trivial File Transfer Protocol (TFTP).
    /// </summary>
    public class TftpServer
    {
        #region Constants
        /// <summary>
        /// 69 is the well-known TFTP port.
        /// </summary>
        private const int DefaultPort = 69;
        private const int DefaultBlockSize = 512;
        private const byte DefaultRetryAttempts = 5;
        private const string BlockSizeOptionName = "blksize";
        private const string TransferSizeOptionName = "tsize";
        private const int MinimumBlockSize = 8;
        /// <summary>
        /// Requested block sizes outside 8 to 65464 are ignored and the default is used.
        /// </summary>
        private const int MaximumBlockSize = 65464;
        #endregion

        #region Fields

        /// <summary>
        /// The root directory to first look for the received filename.
        /// </summary>
        private DirectoryInfo rootDirectory;

        /// <summary>
        /// The main UDP client that first receives incoming RRQ and WRQ connections.
        /// </summary>
        private UdpClient server;

        /// <summary>
        /// The currently open connections (with multiple file transfers).
        /// </summary>
        private IDictionary<IPEndPoint, ConnectionState> connections;

        /// <summary>
        /// The timeout timers.
        /// </summary>
        private IDictionary<Timer, ConnectionState> timerConnections;

        /// <summary>
        /// the local endpoint of the main UDP client.
        /// </summary>
        private IPEndPoint localIPEndPoint;

        /// <summary>
        /// The random number generator to pick the local TID.
        /// </summary>
        private static Random random = new Random();
        #endregion

        #region Events
        /// <summary>
        /// Occurs when a new transfer has started.
        /// </summary>
        public event EventHandler<TransferStartedEventArgs> TransferStarted;

        /// <summary>
        /// Occurs when a transfer has completed successfully.
        /// </summary>
        public event EventHandler<TransferCompletedEventArgs> TransferCompleted;

        /// <summary>
        /// Occurs when a transfer has been aborted.
        /// </summary>
        public event EventHandler<TransferAbortedEventArgs> TransferAborted;

        /// <summary>
        /// Occurs when the progress of a transfer has changed.
        /// </summary>
        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;

        /// <summary>
        /// Occurs when a transfer request was denied.
        /// </summary>
        /// <remarks>
        /// Note that this event does not occur when a client sends multiple requests to a single TID.
        /// </remarks>
        public event EventHandler<TransferDeniedEventArgs> TransferDenied;
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the interval that the timeout times out.
        /// </summary>
        /// <value>The interval in milliseconds.</value>
        /// <remarks>If the last valid packet didn't come in before this timeout, it will be resent.</remarks>
        public int TimeoutInterval { get; set; }

        /// <summary>
        /// Gets or sets the number of retry attempts if a packet wasn't acknowledged.
        /// </summary>
        /// <value>The number of retry attempts.</value>
        public byte RetryAttempts { get; set; }

        /// <summary>
        /// Gets or sets whether clients are allowed to write.
        /// </summary>
        public bool WriteAccess { get; set; }

        /// <summary>
        /// Gets or sets whether clients are allowed to read.
        /// </summary>
        public bool ReadAccess { get; set; }

        /// <summary>
        /// Gets the number of transfers currently in progress.
        /// </summary>
        public int TransfersCount { get { return this.connections.Count; } }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="TftpServer" /> class with the path to store incoming files and listening port.
        /// </summary>
        /// <param name="root">The path to store incoming files.</param>
        /// <param name="timeoutInterval">The interval that the timeout times out.</param>
        public TftpServer(DirectoryInfo root, int timeoutInterval)
            : this(root, DefaultPort, timeoutInterval)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TftpServer" /> class with the path to store incoming files and listening port.
        /// </summary>
        /// <param name="root">The path to store incoming files.</param>
        /// <param name="port">The port to bind the main client on.</param>
        /// <param name="timeoutInterval">The interval that the timeout times out.</param>
        public TftpServer(DirectoryInfo root, int port, int timeoutInterval)
            : this(root, new IPEndPoint(IPAddress.Any, port), timeoutInterval, DefaultRetryAttempts)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TftpServer" /> class with the path to store incoming files, network interface to listen on, and listening port.
        /// </summary>
        /// <param name="root">The path to store incoming files.</param>
        /// <param name="ipAddress">The local IP address to bind the main client on.</param>
        /// <param name="timeoutInterval">The interval that the timeout times out.</param>
        public TftpServer(DirectoryInfo root, IPAddress ipAddress, int timeoutInterval)
            : this(root, new IPEndPoint(ipAddress, DefaultPort), timeoutInterval, DefaultRetryAttempts)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TftpServer" /> class with the path to receive files, network interface to listen on, listening port, timeout interval, and retry count.
        /// </summary>
        /// <param name="root">The path to store incoming files.</param>
        /// <param name="ipAddress">The local IP address to bind the main client on.</param>
        /// <param name="port">The port to bind the main client on.</param>
        /// <param name="timeoutInterval">The interval that the timeout times out.</param>
        /// <param name="retryCount">The number of retry attempts if a packet wasn't acknowledged.</param>
        public TftpServer(DirectoryInfo root, IPAddress ipAddress, int port, int timeoutInterval, byte retryCount)
            : this(root, new IPEndPoint(ipAddress, port), timeoutInterval, retryCount)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TftpServer" /> class with the path to receive files and network interface to listen on with retry count and timeout interval.
        /// </summary>
        /// <param name="root">The path to store incoming files.</param>
        /// <param name="localEndPoint">The local network interface to listen on.</param>
        /// <param name="timeoutInterval">The interval that the timeout times out.</param>
        /// <param name="retryCount">The number of retry attempts if a packet wasn't acknowledged.</param>
        public TftpServer(DirectoryInfo root, IPEndPoint localEndPoint, int timeoutInterval, byte retryCount)
        {
            // The dictionaries are created before the socket starts, since the receive callback
            // uses them.
            this.connections = new Dictionary<IPEndPoint, ConnectionState>();
            this.timerConnections = new Dictionary<Timer, ConnectionState>();
            this.rootDirectory = root;
            this.localIPEndPoint = localEndPoint;
            this.TimeoutInterval = timeoutInterval;
            this.RetryAttempts = retryCount;

            // Binding happens in the constructor and the first receive is posted at once. Requests
            // can arrive before the constructor returns.
            this.server = new UdpClient(localEndPoint);
            this.server.BeginReceive(this.ServerReceiveCallback, null);
        }
        #endregion

        #region Receive Methods
        /// <summary>
        /// A asynchronous callback method to handle incoming packets on the main client.
        /// </summary>
        /// <param name="result">The result of the asynchronous operation.</param>
        private void ServerReceiveCallback(IAsyncResult result)
        {
            try
            {
                // This placeholder is overwritten by EndReceive with the sender's address and
                // port.
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                byte[] receiveBytes = this.server.EndReceive(result, ref remoteEndPoint);
                // The main client is re-armed before the packet is handled, so new requests keep
                // arriving while this one is processed.
                this.server.BeginReceive(this.ServerReceiveCallback, null);

                Packet packet = Packet.FromArray(receiveBytes);
                Console.WriteLine("Received packet with opcode {0}.", packet.Opcode.ToString());
                this.HandlePacket(this.server, packet, remoteEndPoint);
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.ToString());
            }
            catch (ObjectDisposedException ex)
            {
                Console.WriteLine(ex.ToString());
            }
            catch (InvalidPacketException ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// A asynchronous callback method that handles receiving packets on the dedicated client for each file transfer.
        /// </summary>
        /// <param name="result">The result of the asynchronous operation.</param>
        private void ConnectionReceiveCallback(IAsyncResult result)
        {
            try
            {
                UdpState state = (UdpState)result.AsyncState;
                IPEndPoint remoteEndPoint = state.RemoteIPEndPoint;
                UdpClient udpClient = state.UdpClient;
                try
                {
                    Packet packet = Packet.FromArray(udpClient.EndReceive(result, ref remoteEndPoint));

                    this.HandlePacket(udpClient, packet, remoteEndPoint);
                }
                finally
                {
                    // A transfer has one receive pending, posted again only once the packet has
                    // been handled, so its packets are handled one at a time. A closed client is
                    // not posted again.
                    if (udpClient.Client != null)
                    {
                        udpClient.BeginReceive(this.ConnectionReceiveCallback, state);
                    }
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.ToString());
            }
            catch (ObjectDisposedException ex)
            {
                Console.WriteLine(ex.ToString());
            }
            catch (InvalidPacketException ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Callback method when the timeout timer expires.
        /// </summary>
        /// <param name="sender">The sender of this timer.</param>
        /// <param name="e">The event arguments for an expired timer.</param>
        private void TimeoutCallback(object sender, ElapsedEventArgs e)
        {
            Timer timer = (Timer)sender;

            // Dictionary access is guarded because timers fire on pool threads while
            // CloseConnection removes entries.
            lock (this.timerConnections)
            {
                // A timer can still raise Elapsed after its connection was closed and removed.
                // Such a late tick is ignored.
                if (this.timerConnections.ContainsKey(timer))
                {
                    ConnectionState connection = this.timerConnections[timer];
                    this.ResendLastPacket(connection);
                }
            }
        }
        #endregion

        #region Miscellaneous Methods
        /// <summary>
        /// Stops listening and aborts all transfers that are in progress.
        /// </summary>
        public void Stop()
        {
            try
            {
                // The main client is closed first so that no new transfers are added while the
                // existing ones are closed.
                this.server.Close();

                ConnectionState[] states;

                lock (this.connections)
                {
                    // The states are copied under the lock because CloseConnection removes entries
                    // from the same dictionary while the loop runs.
                    states = new ConnectionState[this.connections.Values.Count];
                    this.connections.Values.CopyTo(states, 0);
                }

                foreach (var connection in states)
                {
                    this.CloseConnection(connection);
                }
            }
            catch (SocketException ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Picks a random port for the dedicated client of a transfer.
        /// </summary>
        /// <returns>A local endpoint with correct address and port.</returns>
        private IPEndPoint GetRandomLocalEndPoint()
        {
            // Ports 1024 through 65535 need no privileges to bind. The generator is shared by
            // every receive thread, so it is locked.
            int number;
            lock (random)
            {
                number = random.Next(1024, 65536);
            }

            Console.WriteLine("Chose port {0} for the local TID.", number);

            return new IPEndPoint(this.localIPEndPoint.Address, number);
        }

        /// <summary>
        /// Checks what options are requested and accepts them if allowed.
        /// </summary>
        /// <param name="options">The options specified in the request.</param>
        /// <param name="state">The connection state to store the options in.</param>
        /// <returns>The list of options actually accepted.</returns>
        private IDictionary<string, string> ProcessReadOptions(IDictionary<string, string> options, ConnectionState state)
        {
            var acceptedOptions = new Dictionary<string, string>();

            int blockSize = this.GetBlockSize(options);
            // A block size of 0 means it was absent or out of range. It is then left out of the
            // OACK and the default 512 is used.
            if (blockSize > 0)
            {
                acceptedOptions.Add(BlockSizeOptionName, blockSize.ToString());
            }
            else
            {
                blockSize = DefaultBlockSize;
            }

            // For reads the server answers tsize with the real file length, whatever value the
            // client sent.
            if (options.ContainsKey(TransferSizeOptionName))
            {
                acceptedOptions.Add(TransferSizeOptionName, state.FileLength.ToString());
            }

            state.BlockSize = blockSize;

            return acceptedOptions;
        }

        /// <summary>
        /// Checks what options are requested and accepts them if allowed.
        /// </summary>
        /// <param name="options">The options specified in the request.</param>
        /// <param name="state">The connection state to store the options in.</param>
        /// <returns>The list of options actually accepted.</returns>
        private IDictionary<string, string> ProcessWriteOptions(IDictionary<string, string> options, ConnectionState state)
        {
            var acceptedOptions = new Dictionary<string, string>();

            int blockSize = this.GetBlockSize(options);
            if (blockSize > 0)
            {
                acceptedOptions.Add(BlockSizeOptionName, blockSize.ToString());
            }
            else
            {
                blockSize = DefaultBlockSize;
            }

            long transferSize = this.GetTransferSize(options);
            // A negative result means the option was absent or invalid. It is then left out of the
            // OACK and the expected length is 0.
            if (transferSize >= 0)
            {
                acceptedOptions.Add(TransferSizeOptionName, transferSize.ToString());
            }
            else
            {
                transferSize = 0;
            }

            state.BlockSize = blockSize;
            state.FileLength = transferSize;

            return acceptedOptions;
        }

        /// <summary>
        /// Checks if a block size is specified in the options and returns it, if valid.
        /// </summary>
        /// <param name="options">The options specified in the request.</param>
        /// <returns>The specified block size, if valid, otherwise 0.</returns>
        private int GetBlockSize(IDictionary<string, string> options)
        {
            int blockSize;

            // All four tests must pass. A missing option, text that is not a number, or a value
            // outside 8 to 65464 all give 0.
            if (options.ContainsKey(BlockSizeOptionName)
                && int.TryParse(options[BlockSizeOptionName], out blockSize)
                && blockSize >= MinimumBlockSize
                && blockSize <= MaximumBlockSize)
            {
                return blockSize;
            }

            return 0;
        }

        /// <summary>
        /// Checks if a transfer size is specified in the options and returns it, if valid.
        /// </summary>
        /// <param name="options">The options specified in the request.</param>
        /// <returns>The specified transfer size, if valid, otherwise -1.</returns>
        private long GetTransferSize(IDictionary<string, string> options)
        {
            long transferSize;

            if (options.ContainsKey(TransferSizeOptionName)
                && long.TryParse(options[TransferSizeOptionName], out transferSize)
                && transferSize >= 0)
            {
                return transferSize;
            }

            return -1;
        }

        /// <summary>
        /// Creates a new read connection state variable with the default values, dedicated local endpoint, and default timeout.
        /// </summary>
        /// <param name="filename">The filename that the client requested.</param>
        /// <param name="transferMode">The transfer mode in which the file will be sent.</param>
        /// <param name="options">Options specified by the client.</param>
        /// <param name="remoteIPEndPoint">The client IP address and port.</param>
        /// <returns>The connection state of this connection with default values.</returns>
        private ReadConnectionState CreateReadRequestState(string filename, TransferMode transferMode, IDictionary<string, string> options, IPEndPoint remoteIPEndPoint)
        {
            var state = new ReadConnectionState();

            state.Filename = filename;
            state.Mode = transferMode;
            state.RemoteIPEndPoint = remoteIPEndPoint;
            state.LocalIPEndPoint = this.GetRandomLocalEndPoint();

            var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            state.FileStream = fileStream;
            // The client is bound only once the file is open, so a file that cannot be opened
            // leaves no bound client behind.
            state.UdpClient = new UdpClient(state.LocalIPEndPoint);
            // FileLength must be set before option processing, because the tsize reply reads it.
            state.FileLength = fileStream.Length;

            // Options must be processed before the final block number is computed, since that
            // needs the negotiated block size.
            state.AcceptedOptions = this.ProcessReadOptions(options, state);

            // The final block number is one past the last full block, because a file whose length
            // is an exact multiple of the block size still ends with an empty DATA block. For
            // example, 1024 bytes at 512 gives 3 (blocks 1, 2 and an empty 3), and 1000 bytes
            // gives 2.
            state.FinalBlockNumber = (ushort)(state.FileLength / state.BlockSize + 1);

            state.FileReader = new BinaryReader(fileStream);

            // The timer repeats every TimeoutInterval until it is reset by progress or closed.
            var timer = new Timer(this.TimeoutInterval);
            timer.Elapsed += this.TimeoutCallback;
            timer.Start();
            lock (this.timerConnections)
            {
                this.timerConnections.Add(timer, state);
            }

            state.LastValidPacketTimeoutTimer = timer;

            return state;
        }

        /// <summary>
        /// Creates a new write connection state variable with the default values, dedicated local endpoint, and default timeout.
        /// </summary>
        /// <param name="filename">The filename that the client requested.</param>
        /// <param name="transferMode">The transfer mode in which the file will be sent.</param>
        /// <param name="options">Options specified by the client.</param>
        /// <param name="remoteIPEndPoint">The client IP address and port.</param>
        /// <returns>The connection state of this connection with default values.</returns>
        private WriteConnectionState CreateWriteRequestState(string filename, TransferMode transferMode, IDictionary<string, string> options, IPEndPoint remoteIPEndPoint)
        {
            var state = new WriteConnectionState();

            state.Filename = filename;
            state.Mode = transferMode;
            state.RemoteIPEndPoint = remoteIPEndPoint;
            state.LocalIPEndPoint = this.GetRandomLocalEndPoint();

            state.UdpClient = new UdpClient(state.LocalIPEndPoint);

            // GetTempFileName creates an empty file, which is why FileMode.Open succeeds here.
            var tempFilename = Path.GetTempFileName();
            state.TempFilename = tempFilename;
            var fileStream = new FileStream(tempFilename, FileMode.Open, FileAccess.Write, FileShare.Read);
            state.FileStream = fileStream;
            state.FileLength = this.GetFileSize(options);

            state.AcceptedOptions = this.ProcessWriteOptions(options, state);

            state.FileWriter = new BinaryWriter(fileStream);

            var timer = new Timer(this.TimeoutInterval);
            timer.Elapsed += this.TimeoutCallback;
            timer.Start();
            lock (this.timerConnections)
            {
                this.timerConnections.Add(timer, state);
            }

            state.LastValidPacketTimeoutTimer = timer;

            return state;
        }

        /// <summary>
        /// Stops listening on the dedicated client and closes it and it releases it ressources.
        /// </summary>
        /// <param name="state">The connection information of the transfer.</param>
        private void CloseConnection(ConnectionState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            try
            {
                if (state.UdpClient != null)
                {
                    state.UdpClient.Close();
                }
            }
            catch (SocketException)
            {
                // A client whose Close threw is cleared so it is not used again.
                state.UdpClient = null;
            }

            ReadConnectionState readState = state as ReadConnectionState;
            WriteConnectionState writeState = state as WriteConnectionState;

            if (readState != null)
            {
                if (readState.FileReader != null)
                {
                    readState.FileReader.Close();
                }
            }
            else if (writeState != null)
            {
                if (writeState.FileWriter != null)
                {
                    writeState.FileWriter.Close();
                }

                // An upload that ends here without being saved leaves no temporary file behind.
                if (writeState.TempFilename != null)
                {
                    File.Delete(writeState.TempFilename);
                }
            }

            // The timer is removed from the map before closing, so a tick already in flight finds
            // no connection.
            if (state.LastValidPacketTimeoutTimer != null)
            {
                lock (this.timerConnections)
                {
                    this.timerConnections.Remove(state.LastValidPacketTimeoutTimer);
                }

                state.LastValidPacketTimeoutTimer.Close();
            }

            lock (this.connections)
            {
                this.connections.Remove(state.RemoteIPEndPoint);
            }
        }

        /// <summary>
        /// Gets the file size from the options list.
        /// </summary>
        /// <param name="options">The options specified in the request.</param>
        /// <returns>The specified file size or 0 if not specified.</returns>
        private long GetFileSize(IDictionary<string, string> options)
        {
            long fileSize;
            // Unlike GetTransferSize, a negative parsed value is returned as is.
            if (!options.ContainsKey(TransferSizeOptionName) || !long.TryParse(options[TransferSizeOptionName], out fileSize))
            {
                return 0;
            }

            return fileSize;
        }

        /// <summary>
        /// Checks if the filename doesn't contain any invalid characters.
        /// </summary>
        /// <param name="filename">The filename to check.</param>
        /// <returns>True if the filename is valid, otherwise False.</returns>
        private bool IsValidFilename(string filename)
        {
            // The characters rejected by Path.GetInvalidFileNameChars include the directory
            // separators, so a request with a separator is refused.
            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            foreach (var item in invalidCharacters)
            {
                if (filename.Contains(item.ToString()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the number of bytes available to write to.
        /// </summary>
        /// <param name="filename">The filename of the drive to check.</param>
        /// <returns>The number of bytes available on the drive.</returns>
        private long GetFreeSpace(string filename)
        {
            DriveInfo driveInfo = new DriveInfo(Path.GetDirectoryName(filename));

            return driveInfo.AvailableFreeSpace;
        }
        #endregion

        #region Transfer Methods
        /// <summary>
        /// Aborts a transfer that is currently in progress and sends an error packet to the client.
        /// </summary>
        /// <param name="remoteIPEndPoint">The remote client that is transfering a file.</param>
        public void CancelTransfer(IPEndPoint remoteIPEndPoint)
        {
            ConnectionState state = null;

            lock (this.connections)
            {
                if (this.connections.ContainsKey(remoteIPEndPoint))
                {
                    state = this.connections[remoteIPEndPoint];
                }
            }

            if (state != null)
            {
                // The connection may already have been closed by a timeout, so a failed error send
                // is ignored.
                try
                {
                    this.SendError(state.UdpClient, ErrorCode.Undefined, "Transfer aborted by user.", remoteIPEndPoint);
                }
                catch (ObjectDisposedException)
                {
                    /* Ignore this exception which might occur when sending the exception
                     * if the transfer was aborted by a timeout. */
                }
                catch (SocketException)
                {
                    /* Ignore this exception which might occur when sending the exception
                     * if the transfer was aborted by a timeout. */
                }

                this.CloseConnection(state);
                // The direction comes from the state type: read states send files out, write
                // states receive them.
                TransferDirection direction = state is ReadConnectionState ? TransferDirection.Outgoing : TransferDirection.Incoming;
                this.OnTransferAborted(new TransferAbortedEventArgs(remoteIPEndPoint, direction, state.Filename, "cancellation by user"));
            }
        }
        #endregion

        #region Packet Handling Methods
        /// <summary>
        /// Handles incoming packets and checks what transfer packet has been received. Then it calls the specific method to handle the packet type.
        /// </summary>
        /// <param name="udpClient">The UDP client that received the packet.</param>
        /// <param name="packet">The received packet to handle.</param>
        /// <param name="remoteIPEndPoint">The IP address and port of the client that sent the packet.</param>
        private void HandlePacket(UdpClient udpClient, Packet packet, IPEndPoint remoteIPEndPoint)
        {
            ConnectionState state = null;
            lock (this.connections)
            {
                if (this.connections.ContainsKey(remoteIPEndPoint))
                {
                    state = this.connections[remoteIPEndPoint];
                }
            }

            if (packet is ReadRequestPacket)
            {
                var rrqPacket = (ReadRequestPacket)packet;

                if (state == null)
                {
                    this.HandleReadRequest(udpClient, rrqPacket, remoteIPEndPoint);
                }
                else if (state.LastSentPacket is OAckPacket || (state.LastSentPacket is DataPacket && ((DataPacket)state.LastSentPacket).BlockNumber == 1))
                {
                    this.ResendLastPacket(state);
                    state.LastValidPacketTimeoutTimer.Reset();
                }
                else
                {
                    this.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "A file transfer is already taking place.", remoteIPEndPoint);
                }
            }
            else if (packet is WriteRequestPacket)
            {
                var wrqPacket = (WriteRequestPacket)packet;

                if (state == null)
                {
                    this.HandleWriteRequest(udpClient, wrqPacket, remoteIPEndPoint);
                }
                else if (state.LastSentPacket is OAckPacket || (state.LastSentPacket is AckPacket && ((AckPacket)state.LastSentPacket).BlockNumber == 0))
                {
                    this.ResendLastPacket(state);
                    state.LastValidPacketTimeoutTimer.Reset();
                }
                else
                {
                    this.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "A file transfer is already taking place.", remoteIPEndPoint);
                }
            }
            else if (packet is DataPacket)
            {
                var dataPacket = (DataPacket)packet;

                if (state is WriteConnectionState)
                {
                    this.HandleDataPacket(udpClient, (WriteConnectionState)state, dataPacket, remoteIPEndPoint);
                }
                else
                {
                    this.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "Unexpected DATA packet received.", remoteIPEndPoint);
                }
            }
            else if (packet is AckPacket)
            {
                var ackPacket = (AckPacket)packet;

                if (state is ReadConnectionState)
                {
                    this.HandleAckPacket(udpClient, (ReadConnectionState)state, ackPacket, remoteIPEndPoint);
                }
                else
                {
                    this.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "Unexpected ACK packet received.", remoteIPEndPoint);
                }
            }
            else if (packet is ErrorPacket)
            {
                // Do nothing.
            }
            else if (packet is OAckPacket)
            {
                this.SendError(udpClient, ErrorCode.IllegalTFTPOperation, "Unexpected option acknowledgment received.", remoteIPEndPoint);
            }
        }

        /// <summary>
        /// Handles incoming DATA packets, check if they're in order, checks if the transfer is completed, otherwise prepare the response.
        /// </summary>
        /// <param name="receiverUdpClient">The UDP client that received the packet.</param>
        /// <param name="state">The state of the current transfer with default values.</param>
        /// <param name="dataPacket">The DATA packet to handle.</param>
        /// <param name="remoteIPEndPoint">The IP address and port of the client that sent the packet.</param>
        private void HandleDataPacket(UdpClient receiverUdpClient, WriteConnectionState state, DataPacket dataPacket, IPEndPoint remoteIPEndPoint)
        {
            // A DATA packet with no data, or with fewer bytes than the block size, marks the last
            // block. Only the expected block number can finish the transfer.
            if (dataPacket.BlockNumber == state.CurrentAckNumber && (dataPacket.Data == null || dataPacket.Data.Length < state.BlockSize))
            {
                if (dataPacket.Data != null)
                {
                    state.FileWriter.Write(dataPacket.Data);
                }

                state.FileLength = state.FileStream.Length;
                this.SendAck(state);
                // The connection is closed before copying, which closes the writer and flushes the
                // temporary file. The temporary file is taken from the state first, so that
                // CloseConnection leaves it for the copy, which deletes it afterwards.
                string tempFilename = state.TempFilename;
                state.TempFilename = null;
                this.CloseConnection(state);

                // An existing file is never overwritten. For "report.txt" the names tried are
                // "report-Copy(1).txt", then "report-Copy(2).txt", and so on in the root folder.
                string filename = state.Filename;
                if (File.Exists(filename))
                {
                    int i = 1;
                    do
                    {
                        filename = Path.Combine(
                            this.rootDirectory.FullName,
                            Path.GetFileNameWithoutExtension(state.Filename) + "-Copy(" + i + ")" + Path.GetExtension(state.Filename));
                        i++;
                    }
                    while (File.Exists(filename));
                }

                try
                {
                    File.Copy(tempFilename, filename);
                }
                catch (UnauthorizedAccessException)
                {
                    this.OnTransferAborted(new TransferAbortedEventArgs(state.RemoteIPEndPoint, TransferDirection.Incoming, state.Filename, "insufficient permissions to save file"));
                    return;
                }
                catch (IOException)
                {
                    this.OnTransferAborted(new TransferAbortedEventArgs(state.RemoteIPEndPoint, TransferDirection.Incoming, state.Filename, "unable to save file"));
                    return;
                }
                finally
                {
                    File.Delete(tempFilename);
                }

                this.OnTransferCompleted(new TransferCompletedEventArgs(state.RemoteIPEndPoint, TransferDirection.Incoming, state.Filename, state.FileLength, state.ErrorCount));
            }
            else if (dataPacket.BlockNumber == state.CurrentAckNumber)
            {
                state.FileWriter.Write(dataPacket.Data);
                // For uploads the length grows with what has been written, whatever size the
                // client announced.
                state.FileLength = state.FileStream.Length;
                this.OnTransferProgressChanged(new TransferProgressChangedEventArgs(state.RemoteIPEndPoint, state.FileStream.Position, state.ErrorCount));

                this.SendAck(state);
                state.LastValidPacketTimeoutTimer.Reset();
                // The retry count only limits consecutive resends, so it starts over once the
                // transfer moves forward. ErrorCount keeps the total.
                state.RetryCount = 0;
            }
            else if (dataPacket.BlockNumber == state.CurrentAckNumber - 1)
            {
                this.ResendLastPacket(state);
                state.LastValidPacketTimeoutTimer.Reset();
            }
            else
            {
                this.SendError(state.UdpClient, ErrorCode.IllegalTFTPOperation, "Unexpected DATA packet received.", state.RemoteIPEndPoint);
            }
        }

        /// <summary>
        /// Handles incoming WRQ packets, validates the filename and sends an error if the file already exists, otherwise sends the response.
        /// </summary>
        /// <param name="receiverUdpClient">The UDP client that received the packet.</param>
        /// <param name="wrqPacket">The WRQ packet to handle.</param>
        /// <param name="remoteIPEndPoint">The IP address and port of the client that sent the packet.</param>
        private void HandleWriteRequest(UdpClient receiverUdpClient, WriteRequestPacket wrqPacket, IPEndPoint remoteIPEndPoint)
        {
            string filename = Path.Combine(this.rootDirectory.FullName, wrqPacket.Filename);

            // The name is checked before anything touches the disk. Path.Combine above only builds
            // the string.
            if (!this.IsValidFilename(wrqPacket.Filename))
            {
                // Illegal characters contained in path, sending error.
                this.SendError(receiverUdpClient, ErrorCode.Undefined, "Illegal characters in filename.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.InvalidFilename));
                return;
            }

            // The access check comes after the filename check here, the reverse of
            // HandleReadRequest, so the denial reason reported can differ.
            if (!this.WriteAccess)
            {
                // Write permission denied, sending error.
                this.SendError(receiverUdpClient, ErrorCode.AccessViolation, "Write permission denied.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.WriteAccessDenied));
                return;
            }

            long freeSpace;
            try
            {
                freeSpace = this.GetFreeSpace(filename);
            }
            catch (IOException)
            {
                freeSpace = -1;
            }

            // A drive that cannot be queried counts as full. When no tsize is sent the required
            // size is 0, so only an unreadable drive denies the request.
            if (freeSpace == -1 || freeSpace < this.GetFileSize(wrqPacket.Options))
            {
                // File is too large for free space on drive, sending error.
                this.SendError(receiverUdpClient, ErrorCode.DiskFullOrAllocationExceeded, "There is not enough free space to accept the file.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.OutOfSpace));
                return;
            }

            try
            {
                WriteConnectionState state = this.CreateWriteRequestState(filename, wrqPacket.Mode, wrqPacket.Options, remoteIPEndPoint);
                // The receive is posted before the connection is registered and before the first
                // reply is sent.
                state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, remoteIPEndPoint));

                lock (this.connections)
                {
                    this.connections.Add(remoteIPEndPoint, state);
                }

                this.OnTransferStarted(new TransferStartedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, state.Filename, state.FileLength));

                // Any accepted option means an OACK answers the WRQ. Otherwise ACK 0 does.
                if (state.AcceptedOptions.Count > 0)
                {
                    this.SendOAck(state, state.AcceptedOptions);
                }
                else
                {
                    this.SendAck(state);
                }
            }
            catch (UnauthorizedAccessException)
            {
                 // No write persmissions, sending error.
                this.SendError(receiverUdpClient, ErrorCode.AccessViolation, "Server does not allow writing.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Incoming, wrqPacket.Filename, DenyReason.UnableToWrite));
            }
        }

        /// <summary>
        /// Processes incoming ACK packets for transfers in progress.
        /// </summary>
        /// <param name="receiverUdpClient">The UDP client that received the packet.</param>
        /// <param name="state">The current connection state.</param>
        /// <param name="ackPacket">The ACK packet to process.</param>
        /// <param name="remoteIPEndPoint">The IP address and port of the client that sent the packet.</param>
        private void HandleAckPacket(UdpClient receiverUdpClient, ReadConnectionState state, AckPacket ackPacket, IPEndPoint remoteIPEndPoint)
        {
            // The final-ACK test comes before the in-order test, so the last ACK closes the
            // transfer instead of triggering another DATA send.
            if (ackPacket.BlockNumber == state.FinalBlockNumber)
            {
                this.CloseConnection(state);
                this.OnTransferCompleted(new TransferCompletedEventArgs(state.RemoteIPEndPoint, TransferDirection.Outgoing, state.Filename, state.FileLength, state.ErrorCount));
            }
            else if (ackPacket.BlockNumber == state.CurrentBlockNumber - 1)
            {
                this.OnTransferProgressChanged(new TransferProgressChangedEventArgs(state.RemoteIPEndPoint, state.FileStream.Position, state.ErrorCount));
                this.SendData(state);
                state.LastValidPacketTimeoutTimer.Reset();
                state.RetryCount = 0;
            }
            else if (ackPacket.BlockNumber == state.CurrentBlockNumber - 2)
            {
                this.ResendLastPacket(state);
                state.LastValidPacketTimeoutTimer.Reset();
            }
            else
            {
                this.SendError(state.UdpClient, ErrorCode.IllegalTFTPOperation, "Unknown ACK packet received.", state.RemoteIPEndPoint);
            }
        }

        /// <summary>
        /// Handles incoming RRQ packets, validates the filename ourself and sends an error if the file doesn't exist, otherwise prepares for sending data.
        /// </summary>
        /// <param name="receiverUdpClient">The UDP client that received the packet.</param>
        /// <param name="rrqPacket">The RRQ packet to handle.</param>
        /// <param name="remoteIPEndPoint">The IP address and port of the client that sent the packet.</param>
        private void HandleReadRequest(UdpClient receiverUdpClient, ReadRequestPacket rrqPacket, IPEndPoint remoteIPEndPoint)
        {
            string filename = Path.Combine(this.rootDirectory.FullName, rrqPacket.Filename);

            Console.WriteLine("Handling read request.");

            if (!this.ReadAccess)
            {
                // Read persmission denied, sending error.
                Console.WriteLine("Read access denied, sending error.");
                this.SendError(receiverUdpClient, ErrorCode.AccessViolation, "Read permission denied.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, rrqPacket.Filename, DenyReason.ReadAccessDenied));
                return;
            }

            if (!this.IsValidFilename(rrqPacket.Filename))
            {
                // Illegal characters contained in path, sending error.
                Console.WriteLine("Filename is invalid, sending error.");
                this.SendError(receiverUdpClient, ErrorCode.Undefined, "Invalid filename was specified.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, rrqPacket.Filename, DenyReason.InvalidFilename));
                return;
            }

            if (!File.Exists(filename))
            {
                // File not found, sending error.
                Console.WriteLine("File doesn't exist, sending error.");
                this.SendError(receiverUdpClient, ErrorCode.FileNotFound, "Cannot find the requested file.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, rrqPacket.Filename, DenyReason.FileNotFound));
                return;
            }

            Console.WriteLine("Creating FileInfo.");
            var fileInfo = new FileInfo(filename);
            Console.WriteLine("Created FileInfo.");

            // The block size is worked out here too, so the size limit below can be checked before
            // any state is created.
            int blockSize = this.GetBlockSize(rrqPacket.Options);
            if (blockSize == 0)
            {
                blockSize = DefaultBlockSize;
            }

            // Block numbers are 16-bit, so at most 65535 blocks fit in one transfer, the last of
            // them shorter than the block size. At the default 512 this caps a file at 33,553,919
            // bytes. A larger negotiated block size raises the cap.
            if (fileInfo.Length >= 65535L * blockSize)
            {
                // File is too large for specified block size, sending error.
                Console.WriteLine("File is too large for block size, sending error.");
                this.SendError(receiverUdpClient, ErrorCode.Undefined, "The requested file is too large to be transferred with the current block size.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, rrqPacket.Filename, DenyReason.BlockSizeTooSmall));
                return;
            }

            Console.WriteLine("Creating connection state.");
            ReadConnectionState state;
            try
            {
                state = this.CreateReadRequestState(filename, rrqPacket.Mode, rrqPacket.Options, remoteIPEndPoint);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // File is locked or unreadable, sending error.
                Console.WriteLine("File cannot be opened, sending error.");
                this.SendError(receiverUdpClient, ErrorCode.AccessViolation, "Cannot open the requested file.", remoteIPEndPoint);
                this.OnTransferDenied(new TransferDeniedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, rrqPacket.Filename, DenyReason.ReadAccessDenied));
                return;
            }

            Console.WriteLine("Beginning to receive.");
            state.UdpClient.BeginReceive(this.ConnectionReceiveCallback, new UdpState(state.UdpClient, remoteIPEndPoint));
            Console.WriteLine("Adding to connection list.");
            lock (this.connections)
            {
                this.connections.Add(remoteIPEndPoint, state);
            }

            Console.WriteLine("Raising TransferStarted.");
            this.OnTransferStarted(new TransferStartedEventArgs(remoteIPEndPoint, TransferDirection.Outgoing, state.Filename, state.FileLength));

            if (state.AcceptedOptions.Count > 0)
            {
                Console.WriteLine("Sending OAck.");
                this.SendOAck(state, state.AcceptedOptions);
            }
            else
            {
                Console.WriteLine("Sending DATA.");
                // Without options no OACK is sent, so the counter is set to 1 here and DATA 1 goes
                // out straight away.
                state.CurrentBlockNumber = 1;
                this.SendData(state);
            }
        }
        #endregion

        #region Send Methods
        /// <summary>
        /// Resends the last packet sent to a client if an ACK didn't come through before the timer expired.
        /// </summary>
        /// <param name="state">The current state of the transfer.</param>
        private void ResendLastPacket(ConnectionState state)
        {
            // Once the retry limit is reached, the transfer is dropped instead of resending.
            if (state.RetryCount >= this.RetryAttempts)
            {
                this.CloseConnection(state);
                TransferDirection direction = state is ReadConnectionState ? TransferDirection.Outgoing : TransferDirection.Incoming;
                this.OnTransferAborted(new TransferAbortedEventArgs(state.RemoteIPEndPoint, direction, state.Filename, "timeout"));
                return;
            }

            // ErrorCount counts every resend over the whole transfer. RetryCount counts only
            // resends since the last progress.
            state.ErrorCount++;
            state.RetryCount++;

            byte[] sendBytes = state.LastSentPacket.ToArray();

            this.OnTransferProgressChanged(new TransferProgressChangedEventArgs(state.RemoteIPEndPoint, state.FileStream.Position, state.ErrorCount));

            state.UdpClient.Send(sendBytes, sendBytes.Length, state.RemoteIPEndPoint);
        }

        /// <summary>
        /// Sends an acknowledgment packet to the client for a transfer in progress.
        /// </summary>
        /// <param name="state">The current state of the transfer.</param>
        private void SendAck(WriteConnectionState state)
        {
            var sendPacket = new AckPacket(state.CurrentAckNumber);
            byte[] sendBytes = sendPacket.ToArray();

            state.LastSentPacket = sendPacket;
            // The counter moves past the block just acknowledged, so it now names the next DATA
            // block expected. Starting from 0, ACK 0 is sent and block 1 is awaited.
            state.CurrentAckNumber++;

            state.UdpClient.Send(sendBytes, sendBytes.Length, state.RemoteIPEndPoint);
        }

        /// <summary>
        /// Sends an OACK packet containing all accepted options to the client for a transfer in progress.
        /// </summary>
        /// <param name="state">The current state of the transfer.</param>
        /// <param name="acceptedOptions">The options accepted.</param>
        private void SendOAck(ConnectionState state, IDictionary<string, string> acceptedOptions)
        {
            var sendPacket = new OAckPacket(acceptedOptions);
            byte[] sendBytes = sendPacket.ToArray();

            state.LastSentPacket = sendPacket;

            // An OACK takes the place of ACK 0 or DATA 1, so the counters move on just as SendAck
            // or SendData would.
            if (state is ReadConnectionState)
            {
                ((ReadConnectionState)state).CurrentBlockNumber++;
            }
            else if (state is WriteConnectionState)
            {
                ((WriteConnectionState)state).CurrentAckNumber++;
            }

            Console.WriteLine("Sending OAck to {0} at port {1}.", state.RemoteIPEndPoint.Address, state.RemoteIPEndPoint.Port);

            state.UdpClient.Send(sendBytes, sendBytes.Length, state.RemoteIPEndPoint);

            Console.WriteLine("Sent OAck.");
        }

        /// <summary>
        /// Sends a data packet to the client for the transfer in progress.
        /// </summary>
        /// <param name="state">The current state of the transfer.</param>
        private void SendData(ReadConnectionState state)
        {
            byte[] buffer = null;

            // Once the whole file has been read, the buffer stays null and an empty DATA block is
            // sent. This is how a file of exact block-size multiple is ended.
            if (state.FileStream.Position != state.FileLength)
            {
                buffer = state.FileReader.ReadBytes(state.BlockSize);
            }

            var sendPacket = new DataPacket(state.CurrentBlockNumber, buffer);
            byte[] sendBytes = sendPacket.ToArray();

            state.LastSentPacket = sendPacket;

            state.CurrentBlockNumber++;

            Console.WriteLine("Sending DATA...");
            state.UdpClient.Send(sendBytes, sendBytes.Length, state.RemoteIPEndPoint);
            Console.WriteLine("Sent.");
        }

        /// <summary>
        /// Sends an error packet to the client.
        /// </summary>
        /// <param name="udpClient">The UDP client that received the request.</param>
        /// <param name="errorCode">The error code of the error.</param>
        /// <param name="errorMessage">The message of the error.</param>
        /// <param name="remoteIPEndPoint">The IP address and port of the client that sent the initial request.</param>
        private void SendError(UdpClient udpClient, ErrorCode errorCode, string errorMessage, IPEndPoint remoteIPEndPoint)
        {
            var errorPacket = new ErrorPacket(errorCode, errorMessage);
            byte[] sendBytes = errorPacket.ToArray();

            // Errors are sent from whichever client received the packet, and they do not change
            // any transfer state.
            udpClient.Send(sendBytes, sendBytes.Length, remoteIPEndPoint);
        }
        #endregion

        #region Event Methods
        /// <summary>
        /// Raises the transfer started event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnTransferStarted(TransferStartedEventArgs e)
        {
            // The handler is copied first so that an unsubscribe on another thread cannot null it
            // between the check and the call.
            EventHandler<TransferStartedEventArgs> handler = this.TransferStarted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises the transfer completed event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnTransferCompleted(TransferCompletedEventArgs e)
        {
            EventHandler<TransferCompletedEventArgs> handler = this.TransferCompleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises the transfer aborted event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnTransferAborted(TransferAbortedEventArgs e)
        {
            EventHandler<TransferAbortedEventArgs> handler = this.TransferAborted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises the transfer progress changed event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnTransferProgressChanged(TransferProgressChangedEventArgs e)
        {
            EventHandler<TransferProgressChangedEventArgs> handler = this.TransferProgressChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Raises the transfer denied event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        protected virtual void OnTransferDenied(TransferDeniedEventArgs e)
        {
            EventHandler<TransferDeniedEventArgs> handler = this.TransferDenied;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion

        /// <summary>
        /// State information for a dedicated client.
        /// </summary>
        private abstract class ConnectionState
        {
            /// <summary>
            /// Gets or sets the filename of the transfer.
            /// </summary>
            public string Filename { get; set; }

            /// <summary>
            /// Gets or sets the transfer mode.
            /// </summary>
            public TransferMode Mode { get; set; }

            /// <summary>
            /// Gets or sets the TID and port of the client.
            /// </summary>
            public IPEndPoint RemoteIPEndPoint { get; set; }

            /// <summary>
            /// Gets or sets the TID and port of the server.
            /// </summary>
            public IPEndPoint LocalIPEndPoint { get; set; }

            /// <summary>
            /// Gets or sets the UDP client for each client connected.
            /// </summary>
            public UdpClient UdpClient { get; set; }

            /// <summary>
            /// Gets or sets the file stream.
            /// </summary>
            public FileStream FileStream { get; set; }

            /// <summary>
            /// Gets or sets the file length.
            /// </summary>
            public long FileLength { get; set; }

            /// <summary>
            /// Gets or sets the size of a block.
            /// </summary>
            public int BlockSize { get; set; }

            /// <summary>
            /// Gets or sets the number of errors occured.
            /// </summary>
            public int ErrorCount { get; set; }

            /// <summary>
            /// Gets or sets the options accepted by the server.
            /// </summary>
            public IDictionary<string, string> AcceptedOptions { get; set; }

            /// <summary>
            /// Gets or sets the last packet sent.
            /// </summary>
            public Packet LastSentPacket { get; set; }

            /// <summary>
            /// Gets or sets the last packet timeout timer.
            /// </summary>
            public Timer LastValidPacketTimeoutTimer { get; set; }

            /// <summary>
            /// Gets or sets the number of retries for the last packet.
            /// </summary>
            public byte RetryCount { get; set; }
        }

        /// <summary>
        /// State information for a tranfer from the server to the client.
        /// </summary>
        private class ReadConnectionState : ConnectionState
        {
            /// <summary>
            /// Gets or sets the file stream reader.
            /// </summary>
            public BinaryReader FileReader { get; set; }

            /// <summary>
            /// Gets or sets the next ACK block number to expect.
            /// </summary>
            public ushort CurrentBlockNumber { get; set; }

            /// <summary>
            /// Gets or sets the final ACK block number to expect.
            /// </summary>
            public ushort FinalBlockNumber { get; set; }
        }

        /// <summary>
        /// State information for a tranfer from the client to the server.
        /// </summary>
        private class WriteConnectionState : ConnectionState
        {
            /// <summary>
            /// Gets or sets the file stream writer.
            /// </summary>
            public BinaryWriter FileWriter { get; set; }

            /// <summary>
            /// Gets or sets the filename of the file in which the data gets stored while being received.
            /// </summary>
            public string TempFilename { get; set; }

            /// <summary>
            /// Gets or sets the next DATA block number to expect.
            /// </summary>
            public ushort CurrentAckNumber { get; set; }
        }

        /// <summary>
        /// A structure to encapsule a Udp client and Ip endpoint.
        /// </summary>
        private struct UdpState
        {
            /// <summary>
            /// Gets or sets the Udp Client.
            /// </summary>
            public UdpClient UdpClient { get; set; }

            /// <summary>
            /// Gets or sets the Ip endpoint.
            /// </summary>
            public IPEndPoint RemoteIPEndPoint { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="UdpState" /> class.
            /// </summary>
            /// <param name="udpClient">The Udp Client.</param>
            /// <param name="remoteIPEndPoint">The Ip address and port.</param>
            public UdpState(UdpClient udpClient, IPEndPoint remoteIPEndPoint)
                : this()
            {
                // The chained this() is needed so a struct with auto-properties is fully assigned
                // before its properties are set.
                this.UdpClient = udpClient;
                this.RemoteIPEndPoint = remoteIPEndPoint;
            }
        }
    }
}
