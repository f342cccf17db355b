using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Melvetia.Networking.Tftp.Tests
{
    public class TftpServerTests
    {
        [Theory]
        [InlineData(100)]
        [InlineData(1024)]
        public void DownloadSendsBlocksOf512EndingWithAShortOrEmptyBlock(int length)
        {
            using (var test = new TestServer())
            {
                byte[] file = test.WriteFile("file.bin", length);
                IPEndPoint transfer;
                var blocks = test.Download(new ReadRequestPacket("file.bin", TransferMode.Octet), 512, out transfer);

                // The server answers from a new port for each transfer, never from its listening
                // port.
                Assert.NotEqual(test.ServerEndPoint.Port, transfer.Port);
                // 100 bytes take one block. 1024 bytes take three, the last empty because 1024 is
                // a multiple of 512.
                Assert.Equal(length / 512 + 1, blocks.Count);
                Assert.Equal(file, blocks.SelectMany(b => b.Data ?? new byte[0]).ToArray());
                var completed = test.WaitForEvent<TransferCompletedEventArgs>();
                Assert.Equal(TransferDirection.Outgoing, completed.Direction);
                Assert.Equal(length, completed.FileLength);
                Assert.IsType<TransferStartedEventArgs>(test.Events.First());
                // One progress event fewer than blocks: none for 100 bytes, two for 1024.
                Assert.Equal(blocks.Count - 1, test.Events.OfType<TransferProgressChangedEventArgs>().Count());
            }
        }

        [Fact]
        public void ReadRequestWithOptionsIsAnsweredByOAckThenBlocksOfTheAgreedSize()
        {
            using (var test = new TestServer())
            {
                byte[] file = test.WriteFile("file.bin", 3000);
                var request = new ReadRequestPacket("file.bin", TransferMode.Octet);
                request.AddOption("blksize", "1024");
                // A tsize of 0 in an RRQ asks for the file size, which the OACK returns as 3000.
                request.AddOption("tsize", "0");
                test.Send(request);
                IPEndPoint transfer;
                var oack = test.Receive<OAckPacket>(out transfer);
                Assert.Equal("1024", oack.Options["blksize"]);
                Assert.Equal("3000", oack.Options["tsize"]);
                test.Send(new AckPacket(0), transfer);
                Assert.Equal(file.Take(1024), test.Receive<DataPacket>().Data);
            }
        }

        [Fact]
        public void BlockSizeOutOfRangeIsLeftOutAndTheDefaultUsed()
        {
            using (var test = new TestServer())
            {
                test.WriteFile("file.bin", 3000);
                var request = new ReadRequestPacket("file.bin", TransferMode.Octet);
                // The out-of-range size is left out of the OACK, so the download goes on at 512:
                // 3000 bytes are five full blocks plus 440, six blocks in all.
                request.AddOption("blksize", "65465");
                request.AddOption("tsize", "0");
                IPEndPoint transfer;
                var blocks = test.Download(request, 512, out transfer);
                Assert.Equal(6, blocks.Count);
                Assert.Equal(512, blocks[0].Data.Length);
            }
        }

        [Fact]
        public void UploadStoresTheFileAndKeepsAnExistingName()
        {
            using (var test = new TestServer())
            {
                var first = new byte[1300];
                new Random(1).NextBytes(first);
                // Without options the server accepts a WRQ with ACK 0.
                Assert.Equal(0, Assert.IsType<AckPacket>(test.Upload(new WriteRequestPacket("up.bin", TransferMode.Octet), first, 512)).BlockNumber);
                var completed = test.WaitForEvent<TransferCompletedEventArgs>();
                Assert.Equal(TransferDirection.Incoming, completed.Direction);
                Assert.Equal(1300, completed.FileLength);
                Assert.Equal(first, File.ReadAllBytes(Path.Combine(test.Root.FullName, "up.bin")));

                var second = new byte[1024];
                new Random(2).NextBytes(second);
                test.Upload(new WriteRequestPacket("up.bin", TransferMode.Octet), second, 512);
                Assert.Equal(1024, test.WaitForEvent<TransferCompletedEventArgs>(2).FileLength);
                Assert.Equal(first, File.ReadAllBytes(Path.Combine(test.Root.FullName, "up.bin")));
                // A second upload to a taken name leaves the first file as it is and stores under
                // a numbered copy name.
                Assert.Equal(second, File.ReadAllBytes(Path.Combine(test.Root.FullName, "up-Copy(1).bin")));

                // A name taken by a folder cannot be saved, and the server goes on serving.
                test.Root.CreateSubdirectory("taken.bin");
                test.Upload(new WriteRequestPacket("taken.bin", TransferMode.Octet), second, 512);
                Assert.Equal("unable to save file", test.WaitForEvent<TransferAbortedEventArgs>().Reason);
                test.Upload(new WriteRequestPacket("up.bin", TransferMode.Octet), first, 512);
                test.WaitForEvent<TransferCompletedEventArgs>(3);
                // Temp is empty after both the failed save and the later successful one.
                Assert.Empty(test.Temp.GetFiles());
            }
        }

        [Fact]
        public void WriteRequestWithOptionsIsAnsweredByOAckAndCompletes()
        {
            using (var test = new TestServer())
            {
                var data = new byte[1300];
                new Random(3).NextBytes(data);
                var request = new WriteRequestPacket("up.bin", TransferMode.Octet);
                request.AddOption("blksize", "1024");
                request.AddOption("tsize", "1300");
                var oack = Assert.IsType<OAckPacket>(test.Upload(request, data, 1024));
                Assert.Equal("1024", oack.Options["blksize"]);
                Assert.Equal("1300", oack.Options["tsize"]);
                Assert.Equal(1300, test.WaitForEvent<TransferCompletedEventArgs>().FileLength);
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(test.Root.FullName, "up.bin")));
            }
        }

        /// <summary>
        /// Read with access on is still denied because file.bin is locked. big.bin holds 65535 ×
        /// 512 bytes, which at 512 per block needs 65536 blocks, one more than a 16-bit block
        /// number counts.
        /// </summary>
        [Theory]
        [InlineData(true, "file.bin", false, null, ErrorCode.AccessViolation, DenyReason.ReadAccessDenied)]
        [InlineData(true, "file.bin", true, null, ErrorCode.AccessViolation, DenyReason.ReadAccessDenied)]
        [InlineData(true, "missing.bin", true, null, ErrorCode.FileNotFound, DenyReason.FileNotFound)]
        [InlineData(true, "sub/file.bin", true, null, ErrorCode.Undefined, DenyReason.InvalidFilename)]
        [InlineData(true, "big.bin", true, null, ErrorCode.Undefined, DenyReason.BlockSizeTooSmall)]
        [InlineData(false, "new.bin", false, null, ErrorCode.AccessViolation, DenyReason.WriteAccessDenied)]
        [InlineData(false, "new.bin", true, "9000000000000000000", ErrorCode.DiskFullOrAllocationExceeded, DenyReason.OutOfSpace)]
        public void RefusedRequestGetsAnErrorAndTransferDenied(bool read, string filename, bool access, string tsize, ErrorCode code, DenyReason reason)
        {
            using (var test = new TestServer())
            {
                test.WriteFile("file.bin", 100);
                using (var big = File.Create(Path.Combine(test.Root.FullName, "big.bin")))
                {
                    big.SetLength(65535L * 512);
                }

                // file.bin is held open without sharing, so a read let through cannot open it.
                using var locked = new FileStream(Path.Combine(test.Root.FullName, "file.bin"), FileMode.Open, FileAccess.Read, FileShare.None);
                // Only the direction under test follows access; the other stays open, so the
                // denial comes from the flag under test.
                test.Server.ReadAccess = !read || access;
                test.Server.WriteAccess = read || access;
                RequestPacket request = read ? new ReadRequestPacket(filename, TransferMode.Octet) : new WriteRequestPacket(filename, TransferMode.Octet);
                if (tsize != null)
                {
                    request.AddOption("tsize", tsize);
                }

                test.Send(request);
                Assert.Equal(code, test.Receive<ErrorPacket>().ErrorCode);
                var denied = test.WaitForEvent<TransferDeniedEventArgs>();
                Assert.Equal(reason, denied.Reason);
                Assert.Equal(read ? TransferDirection.Outgoing : TransferDirection.Incoming, denied.Direction);
                // Only file.bin and big.bin remain, so a refused write created nothing.
                Assert.Equal(2, test.Root.GetFiles().Length);
                Assert.Equal(0, test.Server.TransfersCount);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SilentClientGetsTheLastPacketAgainThenTimesOut(bool read)
        {
            // With a short timeout and no ACK from the client, the server resends the last packet,
            // then gives up.
            using (var test = new TestServer(200, 2))
            {
                test.WriteFile("file.bin", 1300);
                if (read)
                {
                    test.Send(new ReadRequestPacket("file.bin", TransferMode.Octet));
                    Assert.Equal(1, test.Receive<DataPacket>().BlockNumber);
                    Assert.Equal(1, test.Receive<DataPacket>().BlockNumber);
                }
                else
                {
                    test.Send(new WriteRequestPacket("up.bin", TransferMode.Octet));
                    Assert.Equal(0, test.Receive<AckPacket>().BlockNumber);
                    Assert.Equal(0, test.Receive<AckPacket>().BlockNumber);
                }

                var aborted = test.WaitForEvent<TransferAbortedEventArgs>();
                Assert.Equal("timeout", aborted.Reason);
                Assert.Equal(read ? TransferDirection.Outgoing : TransferDirection.Incoming, aborted.Direction);
                Assert.Equal(0, test.Server.TransfersCount);
                // The spooled part of an aborted upload is removed.
                Assert.Empty(test.Temp.GetFiles());
            }
        }

        [Fact]
        public void DuplicateReadRequestAndAckGetTheLastDataAgain()
        {
            using (var test = new TestServer())
            {
                test.WriteFile("file.bin", 1300);
                var request = new ReadRequestPacket("file.bin", TransferMode.Octet);
                test.Send(request);
                IPEndPoint transfer;
                var first = test.Receive<DataPacket>(out transfer);
                // A repeated RRQ from the same client endpoint gets DATA 1 again instead of
                // opening a second transfer.
                test.Send(request);
                Assert.Equal(first.Data, test.Receive<DataPacket>().Data);
                test.Send(new AckPacket(1), transfer);
                var second = test.Receive<DataPacket>();
                Assert.Equal(2, second.BlockNumber);
                // A stale ACK 1 after block 2 was sent makes the server resend block 2.
                test.Send(new AckPacket(1), transfer);
                Assert.Equal(second.Data, test.Receive<DataPacket>().Data);
            }
        }

        [Fact]
        public void DuplicateWriteRequestAndDataGetTheLastAckAgain()
        {
            using (var test = new TestServer())
            {
                var request = new WriteRequestPacket("up.bin", TransferMode.Octet);
                test.Send(request);
                IPEndPoint transfer;
                Assert.Equal(0, test.Receive<AckPacket>(out transfer).BlockNumber);
                test.Send(request);
                Assert.Equal(0, test.Receive<AckPacket>().BlockNumber);
                var block = new DataPacket(1, new byte[512]);
                test.Send(block, transfer);
                Assert.Equal(1, test.Receive<AckPacket>().BlockNumber);
                test.Send(block, transfer);
                Assert.Equal(1, test.Receive<AckPacket>().BlockNumber);
            }
        }

        [Fact]
        public void CancelTransferSendsAnErrorAndRaisesTransferAborted()
        {
            using (var test = new TestServer())
            {
                test.WriteFile("file.bin", 1300);
                test.Send(new ReadRequestPacket("file.bin", TransferMode.Octet));
                test.Receive<DataPacket>();
                Assert.Equal(1, test.Server.TransfersCount);

                test.Server.CancelTransfer(test.ClientEndPoint);
                Assert.Equal("Transfer aborted by user.", test.Receive<ErrorPacket>().ErrorMessage);
                var aborted = test.WaitForEvent<TransferAbortedEventArgs>();
                Assert.Equal("cancellation by user", aborted.Reason);
                Assert.Equal(TransferDirection.Outgoing, aborted.Direction);
                Assert.Equal(0, test.Server.TransfersCount);
            }
        }

        [Fact]
        public void StopClosesTheListeningPortAndEveryTransfer()
        {
            using (var test = new TestServer())
            {
                test.WriteFile("file.bin", 1300);
                test.Send(new ReadRequestPacket("file.bin", TransferMode.Octet));
                IPEndPoint transfer;
                test.Receive<DataPacket>(out transfer);

                test.Server.Stop();
                Assert.Equal(0, test.Server.TransfersCount);
                // Binding these ports succeeds only if Stop released both the listening and the
                // transfer socket.
                new UdpClient(test.ServerEndPoint).Dispose();
                new UdpClient(new IPEndPoint(IPAddress.Loopback, transfer.Port)).Dispose();
            }
        }

        [Fact]
        public void MalformedDatagramsAreLoggedAndTheServerGoesOnServing()
        {
            using (var test = new TestServer())
            {
                test.WriteFile("file.bin", 100);
                // Both malformed datagrams are dropped; the valid RRQ after them is still served.
                test.Send(new byte[] { 0, 4 });
                test.Send(Encoding.ASCII.GetBytes("\0\u0001file.bin\0octet\0blksize\0512\0blksize\0512\0"));
                test.Send(new ReadRequestPacket("file.bin", TransferMode.Octet));
                Assert.Equal(100, test.Receive<DataPacket>().Data.Length);
            }
        }
    }
}
