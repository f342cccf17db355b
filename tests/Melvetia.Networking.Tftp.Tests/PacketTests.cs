/*
 * Checks the packet classes against their wire format. Each packet kind is encoded with ToArray,
 * parsed back with Packet.FromArray and compared field by field. Hand-written byte strings cover
 * request parsing, and malformed ones must raise InvalidPacketException. A last test fixes the
 * text that ToString produces.
 */
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Melvetia.Networking.Tftp.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// IsType requires exactly T, not a subclass, and returns the parsed packet already typed
        /// so callers can read its fields.
        /// </summary>
        private static T RoundTrip<T>(Packet packet) where T : Packet
        {
            return Assert.IsType<T>(Packet.FromArray(packet.ToArray()));
        }

        [Fact]
        public void EveryPacketTypeReadsBackWhatWasWritten()
        {
            var request = new ReadRequestPacket("file.bin", TransferMode.Octet);
            // An option added after construction must survive encoding and come back through the
            // Options dictionary.
            request.AddOption("blksize", "1024");
            var rrq = RoundTrip<ReadRequestPacket>(request);
            Assert.Equal("file.bin", rrq.Filename);
            Assert.Equal(TransferMode.Octet, rrq.Mode);
            Assert.Equal("1024", rrq.Options["blksize"]);

            var wrq = RoundTrip<WriteRequestPacket>(new WriteRequestPacket("up.txt", TransferMode.NetAscii));
            Assert.Equal("up.txt", wrq.Filename);
            Assert.Equal(TransferMode.NetAscii, wrq.Mode);
            // A request sent without options reads back with an empty Options collection rather
            // than a null one.
            Assert.Empty(wrq.Options);

            // 40000 is above 32767, so this only passes if block numbers are read back as unsigned
            // 16-bit values.
            var data = RoundTrip<DataPacket>(new DataPacket(40000, new byte[] { 1, 2, 3 }));
            Assert.Equal(40000, data.BlockNumber);
            Assert.Equal(new byte[] { 1, 2, 3 }, data.Data);
            // A data packet with null payload, such as an empty final block, must read back as
            // null rather than an empty array.
            Assert.Null(RoundTrip<DataPacket>(new DataPacket(2, null)).Data);

            // 65535 is the largest block number that fits in two bytes.
            Assert.Equal(65535, RoundTrip<AckPacket>(new AckPacket(65535)).BlockNumber);

            var error = RoundTrip<ErrorPacket>(new ErrorPacket(ErrorCode.FileNotFound, "missing"));
            Assert.Equal(ErrorCode.FileNotFound, error.ErrorCode);
            Assert.Equal("missing", error.ErrorMessage);
            // Opcode 5 and error code 1 with no message bytes at all must still parse, leaving
            // ErrorMessage null.
            Assert.Null(Assert.IsType<ErrorPacket>(Packet.FromArray(new byte[] { 0, 5, 0, 1 })).ErrorMessage);

            var oack = RoundTrip<OAckPacket>(new OAckPacket(new Dictionary<string, string> { { "blksize", "1024" }, { "tsize", "3000" } }));
            Assert.Equal("1024", oack.Options["blksize"]);
            Assert.Equal("3000", oack.Options["tsize"]);
        }

        [Fact]
        public void RequestDropsTheLeadingSlashAndMatchesTheModeWithoutCase()
        {
            // Opcode 2, then "/up.bin" and "OcTeT", each followed by a zero byte.
            var request = Assert.IsType<WriteRequestPacket>(Packet.FromArray(Encoding.ASCII.GetBytes("\0\u0002/up.bin\0OcTeT\0")));
            Assert.Equal("up.bin", request.Filename);
            Assert.Equal(TransferMode.Octet, request.Mode);
        }

        /// <summary>
        /// Cases in order: unknown opcode 9, an ACK with only one byte of block number, an ACK with
        /// none, the unknown mode "binary", a request naming blksize twice, and an option
        /// acknowledgement naming tsize twice.
        /// </summary>
        [Theory]
        [InlineData("\0\u0009")]
        [InlineData("\0\u0004\0")]
        [InlineData("\0\u0004")]
        [InlineData("\0\u0001file.bin\0binary\0")]
        [InlineData("\0\u0001file.bin\0octet\0blksize\0512\0blksize\0512\0")]
        [InlineData("\0\u0006tsize\00\0tsize\00\0")]
        public void MalformedDataThrowsInvalidPacketException(string packet)
        {
            Assert.Throws<InvalidPacketException>(() => Packet.FromArray(Encoding.ASCII.GetBytes(packet)));
        }

        [Fact]
        public void ToStringNamesTheTypeAndItsFields()
        {
            var request = new ReadRequestPacket("file.bin", TransferMode.Octet);
            // With no options, the text ends with "No options specified".
            Assert.Equal("ReadRequestPacket - Filename file.bin, Mode Octet, No options specified", request.ToString());
            request.AddOption("blksize", "1024");
            // Only the prefix is checked, so nothing after the first option is fixed by this test.
            Assert.StartsWith("ReadRequestPacket - Filename file.bin, Mode Octet, Options blksize=1024", request.ToString());
            // A null payload is reported as a length of 0 bytes.
            Assert.Equal("DataPacket - Block number 3, Data length 0 bytes", new DataPacket(3, null).ToString());
            Assert.Equal("ErrorPacket - Error code FileNotFound, Error message missing", new ErrorPacket(ErrorCode.FileNotFound, "missing").ToString());
        }
    }
}
