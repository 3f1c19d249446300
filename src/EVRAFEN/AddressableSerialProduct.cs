/*
 * Frames byte payloads over a serial port with a DC1-based escape scheme and hands each received
 * frame to any callers waiting for it. The send methods wrap a payload as DC1 DC2 … DC1 DC3, and
 * put DC4 after every DC1 data byte. Incoming bytes arrive through DataReceived, or through a
 * polling thread on Mono, and go to ReceiveData. ReceiveData is a state machine whose buffer and
 * flags carry over between calls. Each finished frame is copied and queued to DispatchPacket on
 * the thread pool. DispatchPacket fills and signals every waiter whose id matches the frame's
 * first byte, then calls CommandHandler; callers use SetWaitForEvent before sending and
 * WaitForResponse afterwards, and the shared waiter list is guarded by a mutex.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EVRAFEN
{
    /// <summary>
    /// A pending request for a frame whose first byte equals Id; DispatchPacket fills Data and then
    /// sets WaitEvent.
    /// </summary>
    public class WaitForObject
    {
        /// <summary>
        /// Written on a thread-pool thread before WaitEvent is set, so it should be read only after
        /// the wait succeeds.
        /// </summary>
        public byte[] Data;
        public byte Id;
        public EventWaitHandle WaitEvent;
    }

    public class AddressableSerialProduct
    {
        /// <summary>
        /// Dc1 is the escape byte. Dc1 Dc2 starts a frame, Dc1 Dc3 ends it, and Dc1 Dc4 inside a
        /// frame stands for one literal Dc1 data byte.
        /// </summary>
        private const byte Dc1 = 0x11;
        private const byte Dc2 = 0x12;
        private const byte Dc3 = 0x13;
        private const byte Dc4 = 0x14;
        /// <summary>
        /// Most unescaped bytes a received frame may hold; a frame that would grow past this is
        /// dropped.
        /// </summary>
        private const int PacketBufferSize = 4096;

        public delegate void CommandHandlerDelegate(object sender, ReceivedDataEventArgs e);

        readonly SerialDataReceivedEventHandler _receiveData;
        /// <summary>
        /// Called for every dispatched frame, after the waiters are served, whether or not any
        /// waiter matched.
        /// </summary>
        internal CommandHandlerDelegate CommandHandler;
        private readonly List<WaitForObject> _waitObjects;

        private SerialPort _serialPort;
        private readonly byte[] _packet;
        /// <summary>
        /// This and the two flags below keep the parser's place between ReceiveData calls, so a
        /// frame split across several reads is still assembled.
        /// </summary>
        private int _packetCount;
        private bool _packetInProgress;
        private bool _packetDc1Found;
        /// <summary>
        /// Serialises access to _waitObjects between callers and the thread-pool threads running
        /// DispatchPacket.
        /// </summary>
        readonly Mutex _waitMutex;

        /// <summary>
        /// Read only by SendPacketAb, which sends it as the first framed byte.
        /// </summary>
        private byte _address;

        protected AddressableSerialProduct()
        {
            // Stored once so that the same delegate instance can later be removed with -=.
            _receiveData = ReceiveData;
            _packetCount = 0;
            _packetInProgress = false;
            _packetDc1Found = false;
            _packet = new byte[PacketBufferSize];
            _waitMutex = new Mutex(false);
            _waitObjects = new List<WaitForObject>();
        }

        ~AddressableSerialProduct()
        {
            if (_serialPort == null) return;
            if (_serialPort.IsOpen) _serialPort.Close();
            _serialPort.DataReceived -= _receiveData;
        }

        public bool Open(string portName, int baudrate, byte address)
        {
            if (string.IsNullOrEmpty(portName)) return false;
            if (_serialPort != null && _serialPort.IsOpen) _serialPort.Close();

            // Clears the parser state so bytes from a new port don't continue a half-received
            // frame.
            _packetInProgress = false;
            _packetDc1Found = false;
            _packetCount = 0;
            _address = address;

            _serialPort = null;
            try
            {
                _serialPort = new SerialPort(portName, baudrate, Parity.None, 8, StopBits.One);
                _serialPort.DataReceived += _receiveData;
                _serialPort.Open();
                // Mono never raises DataReceived, so there the port is polled instead.
                if (Type.GetType("Mono.Runtime") != null)
                    new Thread(PollReceivedData) {IsBackground = true}.Start(_serialPort);

            }
            catch (Exception ioe) when (ioe is System.IO.IOException || ioe is UnauthorizedAccessException)
            {
                // Only I/O and access errors are shown and turned into false; other exceptions
                // from the constructor or Open propagate to the caller.
                MessageBox.Show(ioe.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        public void Close()
        {
            try
            {
                if (_serialPort != null)
                {
                    if (_serialPort.IsOpen) _serialPort.Close();
                    _serialPort.DataReceived -= _receiveData;
                    _serialPort = null;
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);                
            }

        }

        public bool IsOpen()
        {
            return _serialPort != null && _serialPort.IsOpen;
        }

        /// <summary>
        /// Calls ReceiveData whenever bytes wait on the port, until the port is closed.
        /// </summary>
        private void PollReceivedData(object port)
        {
            // Both caught exceptions can come from the port being closed during a read; either one
            // just ends the thread.
            var serialPort = (SerialPort) port;
            try
            {
                while (serialPort.IsOpen)
                {
                    if (serialPort.BytesToRead > 0) ReceiveData(serialPort, null);
                    else Thread.Sleep(5);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        private void ReceiveData(object sender, SerialDataReceivedEventArgs e)
        {
            var serialPort = sender as SerialPort;
            if (serialPort == null) return;

            // Reads only what is buffered now; later bytes are handled by the next event or poll.
            var byteCount = serialPort.BytesToRead;
            var buffer = new byte[byteCount];
    
            byteCount = serialPort.Read(buffer, 0, byteCount);

            for (var i = 0; i < byteCount; i++)
            {
                // Example: bytes 11 12 05 11 14 07 11 13 yield payload 05 11 07. The DC1 before 14
                // is held in _packetDc1Found, and 14 turns it into a literal 11.
                if (_packetInProgress)
                {
                    if (_packetDc1Found)
                    {
                        _packetDc1Found = false;
                        var ch = buffer[i];
                        switch (ch)
                        {
                            // The frame is copied at its exact length so _packet can be reused at
                            // once, and dispatch runs off the receive thread. An empty frame gives
                            // a zero-length array, which DispatchPacket ignores.
                            case Dc3:
                                var p = new byte[_packetCount];
                                Array.Copy(_packet, p, _packetCount);

                                ThreadPool.QueueUserWorkItem(DispatchPacket, p);
                                _packetInProgress = false;
                                _packetCount = 0;

                                break;
                            case Dc4:
                                // An escaped DC1 that would not fit drops the whole frame, as for
                                // any other overflowing byte.
                                if (_packetCount == PacketBufferSize)
                                {
                                    _packetInProgress = false;
                                    _packetCount = 0;
                                }
                                else
                                {
                                    _packet[_packetCount++] = Dc1;                                         
                                }
                                
                                break;
                            // Any other byte after a DC1, including DC2, aborts the frame. That
                            // byte is consumed, so the following bytes are skipped until a new DC1
                            // DC2 arrives.
                            default:
                                _packetInProgress = false;
                                _packetCount = 0;
                                break;
                        }
                    }
                    else
                    {
                        if (buffer[i] == Dc1)
                        {
                            _packetDc1Found = true;
                        }
                        else
                        {
                            // With 4096 bytes already stored, the 4097th data byte drops the
                            // frame.
                            if (_packetCount == PacketBufferSize)
                            {
                                _packetCount = 0;
                                _packetInProgress = false;
                            }
                            else
                            {
                                _packet[_packetCount++] = buffer[i];
                            }
                        }
                    }
                }
                else
                {
                    // Outside a frame only DC1 followed by DC2 starts one. A repeated DC1 keeps
                    // the escape pending, so 11 11 12 still starts a frame; any other byte is
                    // ignored.
                    if (_packetDc1Found)
                    {
                        _packetDc1Found = false;
                        var ch = buffer[i];

                        switch (ch)
                        {
                            case Dc1:
                                _packetDc1Found = true;
                                break;
                            case Dc2:
                                _packetInProgress = true;
                                _packetCount = 0;
                                break;
                        }
                    }
                    else
                    {
                        if (buffer[i] == Dc1) _packetDc1Found = true;
                    }
                }
            }
        }

        /// <summary>
        /// Each waiter with a matching id gets its own copy of the frame, so several waiters on one
        /// id are all released. The frame is passed on as received; nothing here checks a checksum.
        /// </summary>
        private void DispatchPacket(object threadcontext)
        {
            var packet = threadcontext as byte[];
            if (packet == null) return;
            if (packet.Length == 0) return;

            _waitMutex.WaitOne();
            foreach(var wo in _waitObjects)
            {
                if (wo.Id != packet[0]) continue;
                wo.Data = new byte[packet.Length];
                packet.CopyTo(wo.Data, 0);
                wo.WaitEvent.Set();
            }
            _waitMutex.ReleaseMutex();

            if (CommandHandler == null) return;
            var e = new ReceivedDataEventArgs(packet);
            CommandHandler(this, e);
        }

        /// <summary>
        /// Sends the payload with no checksum, and does nothing if the port is closed. The size is
        /// 4 framing bytes plus one per payload byte plus one per DC1; for example, payload 01 11
        /// becomes 11 12 01 11 14 11 13, 7 bytes.
        /// </summary>
        protected void SendPacketA(byte[] packet)
        {
            var packetSize = 4;
            foreach (var pv in packet)
            {
                if (pv == Dc1) packetSize++;
                packetSize++;                
            }

            var bpacket = new byte[packetSize];

            var i = 0;
            bpacket[i++] = Dc1;
            bpacket[i++] = Dc2;

            foreach (var pv in packet)
            {
                bpacket[i++] = pv;
                if (pv == Dc1) bpacket[i++] = Dc4;
            }

            bpacket[i++] = Dc1;
            bpacket[i] = Dc3;
            if (_serialPort != null && _serialPort.IsOpen)
                _serialPort.Write(bpacket, 0, bpacket.Length);
        }

        /// <summary>
        /// Appends the XOR of the unescaped payload bytes and escapes it like data. For example,
        /// payload 01 02 has checksum 03 and is sent as 11 12 01 02 03 11 13. IOExceptions from
        /// Write are swallowed.
        /// </summary>
        protected void SendPacket(byte[] packet)
        {
            if (_serialPort == null) return;
            if (!_serialPort.IsOpen) return;

            byte chksum1 = 0;
            var packetSize = 4;
            foreach (var pv in packet)
            {
                if (pv == Dc1) packetSize++;
                packetSize++;
                chksum1 = (byte) (chksum1 ^ pv);
            }
            // One byte for the checksum, plus one more below if it equals DC1.
            packetSize++;
            if (chksum1 == Dc1) packetSize++;

            var bpacket = new byte[packetSize];

            var i = 0;
            bpacket[i++] = Dc1;
            bpacket[i++] = Dc2;

            foreach (var pv in packet)
            {
                bpacket[i++] = pv;
                if (pv == Dc1) bpacket[i++] = Dc4;
            }

            bpacket[i++] = chksum1;
            if (chksum1 == Dc1) bpacket[i++] = Dc4;
            bpacket[i++] = Dc1;
            bpacket[i] = Dc3;

            if (!_serialPort.IsOpen) return;

            try
            {
                _serialPort.Write(bpacket, 0, packetSize);
            }
            catch (System.IO.IOException)
            {
            }
        }

        /// <summary>
        /// Sends _address before the payload and then two running checksums mod 256. chksum1 adds
        /// each byte, and chksum2 adds each new chksum1. For example, address 01 with payload 02
        /// gives chksum1 01 then 03 and chksum2 01 then 04, so the frame is 11 12 01 02 03 04 11
        /// 13.
        /// </summary>
        protected void SendPacketAb(byte[] packet)
        {
            byte chksum1 = 0;
            byte chksum2 = 0;
            var packetSize = 4;

            chksum1 = (byte) (chksum1 + _address);
            chksum2 = (byte) (chksum2 + chksum1);
            packetSize++;
            if (_address == Dc1) packetSize++;
            foreach (var pv in packet)
            {
                if (pv == Dc1) packetSize++;
                packetSize++;
                chksum1 = (byte) (chksum1 + pv);
                chksum2 = (byte) (chksum2 + chksum1);
            }
            packetSize++;
            if (chksum1 == Dc1) packetSize++;
            packetSize++;
            if (chksum2 == Dc1) packetSize++;

            var bpacket = new byte[packetSize];

            var i = 0;
            bpacket[i++] = Dc1;
            bpacket[i++] = Dc2;

            bpacket[i++] = _address;
            if (_address == Dc1) bpacket[i++] = Dc4;

            foreach (var pv in packet)
            {
                bpacket[i++] = pv;
                if (pv == Dc1) bpacket[i++] = Dc4;
            }

            bpacket[i++] = chksum1;
            if (chksum1 == Dc1) bpacket[i++] = Dc4;
            bpacket[i++] = chksum2;
            if (chksum2 == Dc1) bpacket[i++] = Dc4;
            bpacket[i++] = Dc1;
            bpacket[i] = Dc3;

            _serialPort.Write(bpacket, 0, bpacket.Length);
        }

        /// <summary>
        /// Registering before the request is sent means a fast reply can't be missed. The
        /// manual-reset event stays set, so the waiter sees the reply even if it arrives before
        /// WaitForResponse starts waiting.
        /// </summary>
        protected WaitForObject SetWaitForEvent(byte id)
        {
            var wo = new WaitForObject
            {
                Id = id, 
                WaitEvent = new EventWaitHandle(false, EventResetMode.ManualReset),
                Data = null
            };

            _waitMutex.WaitOne();
            _waitObjects.Add(wo);
            _waitMutex.ReleaseMutex();
            return wo; 
        }

        /// <summary>
        /// The waiter is removed and its handle closed both on success and on timeout, so each
        /// SetWaitForEvent needs exactly one call here. On true, wfo.Data holds the whole frame, id
        /// byte included.
        /// </summary>
        protected bool WaitForResponse(WaitForObject wfo, int timeout)
        {
            // timeout is in milliseconds. A reply that matches after this point can no longer
            // reach the waiter, because it is removed just below.
            if (wfo.WaitEvent.WaitOne(timeout, false))
            {
                _waitMutex.WaitOne();
                _waitObjects.Remove(wfo);
                _waitMutex.ReleaseMutex();
                wfo.WaitEvent.Close();
                return true;
            }

            _waitMutex.WaitOne();
            _waitObjects.Remove(wfo);
            _waitMutex.ReleaseMutex();
            wfo.WaitEvent.Close();
            return false;
        }
    }
}
