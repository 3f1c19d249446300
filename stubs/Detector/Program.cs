// Stand-in for the detector: not its firmware, but a program that speaks its framing and command
// set on standard input and output, answering from its own state, so that socat can put it behind
// a pseudo-terminal (stubs/detector.sh) for Product to open. Each frame it receives, and what it
// did with it, is one line on standard error.
//   Detector.exe [VERSION [BAND ...]]

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Detector
{
    internal static class Program
    {
        private const byte Dc1 = 0x11;
        private const byte Dc2 = 0x12;
        private const byte Dc3 = 0x13;
        private const byte Dc4 = 0x14;

        /// <summary>
        /// Each SET id and the GET id that answers what it stored. Before any SET a value reads as
        /// zeros: one byte, or as many as ValueLengths gives.
        /// </summary>
        private static readonly Dictionary<byte, byte> GetOfSet = new Dictionary<byte, byte>
        {
            {0x07, 0x06}, {0x09, 0x08}, {0x0B, 0x0A}, {0x0E, 0x0D}, {0x12, 0x11}, {0x13, 0x14},
            {0x15, 0x16}, {0x1A, 0x1B}, {0x1C, 0x1D}, {0x20, 0x02}, {0x21, 0x22}, {0x23, 0x24},
            {0x25, 0x26}, {0x27, 0x28}, {0x2A, 0x2B}
        };
        private static readonly Dictionary<byte, int> ValueLengths = new Dictionary<byte, int>
        {
            {0x06, 2}, {0x16, 2}, {0x26, 2}, {0x02, 8}
        };

        private static readonly Dictionary<byte, byte[]> Values = new Dictionary<byte, byte[]>();
        private static readonly Dictionary<uint, uint> Flash = new Dictionary<uint, uint>();
        private static readonly Stream Output = Console.OpenStandardOutput();
        private static string _version = "DET-1.0";
        private static string[] _bands = {"LOW", "MID", "HIGH"};
        private static bool _locked = true;
        private static Timer _reporting;
        private static ushort _reportCount;

        private static void Main(string[] args)
        {
            if (args.Length > 0) _version = args[0];
            if (args.Length > 1) _bands = args.Skip(1).ToArray();
            foreach (var get in GetOfSet.Values)
                Values[get] = new byte[ValueLengths.ContainsKey(get) ? ValueLengths[get] : 1];

            var input = Console.OpenStandardInput();
            var frame = new List<byte>();
            var inFrame = false;
            var dc1 = false;
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (dc1)
                {
                    dc1 = false;
                    if (b == Dc2)
                    {
                        inFrame = true;
                        frame.Clear();
                    }
                    else if (!inFrame) dc1 = b == Dc1;
                    else if (b == Dc4) frame.Add(Dc1);
                    else
                    {
                        inFrame = false;
                        if (b == Dc3) Handle(frame.ToArray());
                    }
                }
                else if (b == Dc1) dc1 = true;
                else if (inFrame) frame.Add((byte) b);
            }
        }

        private static void Handle(byte[] frame)
        {
            var received = BitConverter.ToString(frame);
            if (frame.Length < 2 || frame.Aggregate(0, (x, y) => x ^ y) != 0)
            {
                Log(received, "checksum does not check, no reply");
                return;
            }

            var id = frame[0];
            var payload = frame.Skip(1).Take(frame.Length - 2).ToArray();
            var on = payload.Length > 0 && payload[0] == 1;
            switch (id)
            {
                case 0x01:
                    Reply(received, "version", id, Encoding.ASCII.GetBytes(_version));
                    break;
                case 0x03:
                    Reply(received, "mode changed", id);
                    break;
                case 0x05:
                    _locked = !on;
                    Reply(received, _locked ? "locked" : "unlocked", id);
                    break;
                case 0x0C:
                    if (_reporting != null) _reporting.Dispose();
                    _reporting = on ? new Timer(Report, null, 100, 100) : null;
                    Reply(received, on ? "reporting on" : "reporting off", id);
                    break;
                case 0x18:
                    Reply(received, "number of bands", id, (byte) _bands.Length);
                    break;
                case 0x19:
                    var index = payload.Length > 0 ? payload[0] : (byte) 0;
                    var name = index < _bands.Length ? Encoding.ASCII.GetBytes(_bands[index]) : new byte[0];
                    Reply(received, "band description", id, new[] {index}.Concat(name).ToArray());
                    break;
                case 0x29:
                    Reply(received, "parameters loaded or saved", id);
                    break;
                case 0x2C:
                    Reply(received, "key lock status", id, (byte) (_locked ? 1 : 0));
                    break;
                case 0xF1:
                    WriteFlash(received, payload);
                    break;
                default:
                    if (GetOfSet.ContainsKey(id))
                    {
                        Values[GetOfSet[id]] = payload;
                        Reply(received, "stored", id);
                    }
                    else if (Values.ContainsKey(id))
                        Reply(received, "answered what is stored", id, Values[id]);
                    else
                        Log(received, "unknown command, no reply");
                    break;
            }
        }

        /// <summary>
        /// The payload is the 32-bit address, the word count and the words, each low byte first.
        /// </summary>
        private static void WriteFlash(string received, byte[] payload)
        {
            var words = payload.Length < 6 ? 0 : payload[4] | payload[5] << 8;
            if (payload.Length != 6 + 4 * words)
            {
                Reply(received, "flash write refused: length does not match", 0xF1, 1);
                return;
            }

            var address = BitConverter.ToUInt32(payload, 0);
            for (var i = 0; i < words; i++)
                Flash[address + (uint) (4 * i)] = BitConverter.ToUInt32(payload, 6 + 4 * i);
            Reply(received, "flash: kept " + words + " words at 0x" + address.ToString("X8"), 0xF1, 0);
        }

        private static void Report(object state)
        {
            Send(0x10, BitConverter.GetBytes(++_reportCount));
        }

        private static void Reply(string received, string what, byte id, params byte[] payload)
        {
            Log(received, what);
            Send(id, payload);
        }

        private static void Log(string received, string what)
        {
            Console.Error.WriteLine("detector: received " + received + ": " + what);
        }

        /// <summary>
        /// Sends {id, payload, XOR of both}, framed, with each DC1 sent as DC1 DC4.
        /// </summary>
        private static void Send(byte id, byte[] payload)
        {
            var body = new[] {id}.Concat(payload).ToList();
            body.Add(body.Aggregate((byte) 0, (x, y) => (byte) (x ^ y)));
            var bytes = new List<byte> {Dc1, Dc2};
            foreach (var b in body)
            {
                bytes.Add(b);
                if (b == Dc1) bytes.Add(Dc4);
            }
            bytes.Add(Dc1);
            bytes.Add(Dc3);

            lock (Output)
            {
                Output.Write(bytes.ToArray(), 0, bytes.Count);
                Output.Flush();
            }
        }
    }
}
