/*
 * Tests Product's framing against a raw pseudo-terminal pair from socat. The test holds the far
 * end as a SerialPort and plays the device, reading the exact bytes a command sends and writing
 * the replies by hand. A command waits for its reply, so it runs on another thread while the test
 * reads its request and answers. ReplyArrives packs that exchange for GetVersion. The cases cover
 * DC1 escaping, the variants without a checksum and with two sums, split and doubled frame
 * openings, broken and oversized frames, and a reply that comes too late.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EVRAFEN.Tests
{
    /// <summary>
    /// The test plays the device on the other end of a raw pseudo-terminal pair and checks the
    /// frame rules byte by byte.
    /// </summary>
    public class FramingTests : IDisposable
    {
        /// <summary>
        /// A caller's subclass, which is how SendPacketA and SendPacketAb are reached.
        /// </summary>
        private class Framer : Product
        {
            public Framer(CommandHandlerDelegate handler) : base(handler)
            {
            }

            public void SendA(byte[] packet)
            {
                SendPacketA(packet);
            }

            public void SendAb(byte[] packet)
            {
                SendPacketAb(packet);
            }
        }

        /// <summary>
        /// The request has id 01 and no payload, so its XOR checksum is 01 as well.
        /// </summary>
        private static readonly byte[] VersionRequest = {0x11, 0x12, 0x01, 0x01, 0x11, 0x13};
        private static readonly byte[] VersionReply = {0x11, 0x12, 0x01, (byte) 'O', (byte) 'K', 0x00, 0x11, 0x13};

        private readonly string _port = PseudoTerminals.NewPort();
        private readonly PseudoTerminals _pair;
        private readonly SerialPort _device;
        private readonly Framer _framer;
        /// <summary>
        /// This field is not readonly because ReplyArrives swaps in a fresh queue for each check.
        /// The handler reads the field each time it is called, so it always fills the current
        /// queue.
        /// </summary>
        private ConcurrentQueue<byte[]> _packets = new ConcurrentQueue<byte[]>();

        public FramingTests()
        {
            var deviceEnd = PseudoTerminals.NewPort();
            _pair = PseudoTerminals.Pair(_port, deviceEnd);
            _device = new SerialPort(deviceEnd, 38400) {ReadTimeout = 3000};
            _device.Open();
            _framer = new Framer((sender, e) => _packets.Enqueue(e.Data));
            // Opening with address 02 gives SendAb the 02 prefix checked below.
            Assert.True(_framer.Open(_port, 38400, 0x02));
        }

        public void Dispose()
        {
            _framer.Close();
            _device.Close();
            _pair.Dispose();
        }

        /// <summary>
        /// Runs a command on a thread of its own while the test plays the device.
        /// </summary>
        private static Task<T> Command<T>(Func<T> command)
        {
            return Task.Factory.StartNew(command, TaskCreationOptions.LongRunning);
        }

        private byte[] Receive(int count)
        {
            var bytes = new byte[count];
            // SerialPort.Read may return fewer bytes than asked, so this loops until count bytes
            // are in. The 3000 ms ReadTimeout turns a missing byte into a TimeoutException instead
            // of a hang.
            for (var n = 0; n < count;) n += _device.Read(bytes, n, count - n);
            return bytes;
        }

        /// <summary>
        /// Sends GetVersion, answers with the writes given, a short pause between them, and checks
        /// that the waiting command and the handler got the reply {01 'O' 'K' 00} and nothing else.
        /// </summary>
        private void ReplyArrives(params byte[][] writes)
        {
            _packets = new ConcurrentQueue<byte[]>();
            var command = Command(() =>
            {
                string version;
                return _framer.GetVersion(out version) ? version : null;
            });
            Assert.Equal(VersionRequest, Receive(VersionRequest.Length));
            foreach (var write in writes)
            {
                _device.Write(write, 0, write.Length);
                // The pause keeps the pieces from reaching the port as one write.
                Thread.Sleep(50);
            }

            Assert.Equal("OK", command.Result);
            // The pause lets the handler run. Comparing the whole queue then proves no other
            // packet came.
            Thread.Sleep(100);
            // The handler gets the unescaped frame body, last byte included, while GetVersion
            // gives only "OK".
            Assert.Equal(new[] {new byte[] {0x01, (byte) 'O', (byte) 'K', 0x00}}, _packets.ToArray());
        }

        [Fact]
        public async Task SendPacketEscapesDc1InThePayloadAndInTheChecksum()
        {
            var command = Command(() => _framer.SetAttenuation(0x11));
            // Id 12 and payload 11 give checksum 12 XOR 11 = 03. Only the payload byte 11 needs
            // the 11 14 escape.
            Assert.Equal(new byte[] {0x11, 0x12, 0x12, 0x11, 0x14, 0x03, 0x11, 0x13}, Receive(8));
            // A reply with no payload carries the id itself as its checksum.
            _device.Write(new byte[] {0x11, 0x12, 0x12, 0x12, 0x11, 0x13}, 0, 6);
            Assert.True(await command);

            command = Command(() => _framer.SetBand(0x1F));
            // Here the checksum, 0E XOR 1F = 11, is the byte that gets escaped.
            Assert.Equal(new byte[] {0x11, 0x12, 0x0E, 0x1F, 0x11, 0x14, 0x11, 0x13}, Receive(8));
            _device.Write(new byte[] {0x11, 0x12, 0x0E, 0x0E, 0x11, 0x13}, 0, 6);
            Assert.True(await command);
        }

        [Fact]
        public void SendPacketAHasNoChecksum()
        {
            _framer.SendA(new byte[] {0x05, 0x11});
            Assert.Equal(new byte[] {0x11, 0x12, 0x05, 0x11, 0x14, 0x11, 0x13}, Receive(7));
        }

        [Fact]
        public void SendPacketAbPrefixesTheAddressAndAppendsTwoSums()
        {
            _framer.SendAb(new byte[] {0x03});
            // With address 02 and payload 03, the two sums come out as 05 and 07.
            Assert.Equal(new byte[] {0x11, 0x12, 0x02, 0x03, 0x05, 0x07, 0x11, 0x13}, Receive(8));

            // Reopening with address 11 checks that an address equal to DC1 is escaped. The sums
            // 14 and 25 are not escaped.
            Assert.True(_framer.Open(_port, 38400, 0x11));
            _framer.SendAb(new byte[] {0x03});
            Assert.Equal(new byte[] {0x11, 0x12, 0x11, 0x14, 0x03, 0x14, 0x25, 0x11, 0x13}, Receive(9));
        }

        [Fact]
        public void AFrameSplitOverWritesOrOpenedByDc1Dc1Dc2ArrivesWhole()
        {
            ReplyArrives(VersionReply.Take(3).ToArray(), VersionReply.Skip(3).Take(4).ToArray(),
                VersionReply.Skip(7).ToArray());
            // The extra leading 11 makes the opening 11 11 12, and the frame must still be read.
            ReplyArrives(new byte[] {0x11}.Concat(VersionReply).ToArray());
        }

        [Fact]
        public void ABrokenOrOversizedFrameIsDroppedAndTheNextArrives()
        {
            // 11 15 is neither an escape nor a frame end, so this frame must be dropped and only
            // the next reply delivered.
            ReplyArrives(new byte[] {0x11, 0x12, 0x01, (byte) 'B', 0x11, 0x15, (byte) 'D', 0x00, 0x11, 0x13},
                VersionReply);

            // The 4100-byte payload is meant to exceed what Product accepts for one frame.
            var oversized = new byte[] {0x11, 0x12, 0x01}.Concat(Enumerable.Repeat((byte) 'X', 4100))
                .Concat(new byte[] {0x00, 0x11, 0x13}).ToArray();
            ReplyArrives(oversized, VersionReply);
        }

        [Fact]
        public async Task AReplyAfterTheWaitLeavesTheCommandFalse()
        {
            var command = Command(() =>
            {
                string version;
                return _framer.GetVersion(out version);
            });
            Assert.Equal(VersionRequest, Receive(VersionRequest.Length));
            // The reply is written 1200 ms after the request, by which time the command must
            // already have given up.
            Thread.Sleep(1200);
            _device.Write(VersionReply, 0, VersionReply.Length);
            Assert.False(await command);
        }
    }
}
