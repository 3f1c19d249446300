// Stand-in for the FTDI D2XX driver and one device on its bus. Not the real driver: it holds one
// device whose written bytes come back on Read, like a loopback plug, so USB can run without the
// chip. Only the members that EVRAFEN's USB class calls are here.

using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public static class FTD2XX
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE = 1,
            FT_DEVICE_NOT_FOUND = 2
        }

        public static class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public static class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public static class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public static class FT_FLOW_CONTROL
        {
            public const byte FT_FLOW_NONE = 0;
        }

        public class DeviceListInfoNode
        {
            public string SerialNumber;
            public string Description;
        }

        private static readonly DeviceListInfoNode[] Devices =
        {
            new DeviceListInfoNode {SerialNumber = "LOOPBACK0001", Description = "Loopback stand-in"}
        };

        // The handle of the one device is its index plus one; IntPtr.Zero is never open.
        private static readonly IntPtr DeviceHandle = new IntPtr(1);
        private static bool _open;
        private static readonly Queue<byte> Loopback = new Queue<byte>();

        public static FT_STATUS GetDeviceInfoList(out DeviceListInfoNode[] deviceList, ref uint numDevices)
        {
            // The list here is fixed at one device. The real D2XX driver lists the devices
            // actually connected.
            deviceList = (DeviceListInfoNode[]) Devices.Clone();
            numDevices = (uint) deviceList.Length;
            return FT_STATUS.FT_OK;
        }

        public static FT_STATUS Open(uint index, ref IntPtr handle)
        {
            if (index >= Devices.Length) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            lock (Loopback)
            {
                _open = true;
                Loopback.Clear();
            }
            handle = DeviceHandle;
            return FT_STATUS.FT_OK;
        }

        public static FT_STATUS Close(IntPtr handle)
        {
            lock (Loopback)
            {
                if (!IsOpen(handle)) return FT_STATUS.FT_INVALID_HANDLE;
                _open = false;
            }
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// This only checks the handle and ignores the rate, where D2XX sets the chip's baud rate.
        /// The setters below treat their settings the same way.
        /// </summary>
        public static FT_STATUS SetBaudRate(IntPtr handle, uint baudRate)
        {
            return Status(handle);
        }

        public static FT_STATUS SetDataCharacteristics(IntPtr handle, byte dataBits, byte stopBits, byte parity)
        {
            return Status(handle);
        }

        public static FT_STATUS SetFlowControl(IntPtr handle, ushort flowControl, byte xon, byte xoff)
        {
            return Status(handle);
        }

        public static FT_STATUS SetRts(IntPtr handle)
        {
            return Status(handle);
        }

        public static FT_STATUS ClrRts(IntPtr handle)
        {
            return Status(handle);
        }

        public static FT_STATUS GetStatus(IntPtr handle, ref uint rxBytes, ref uint txBytes, ref uint eventDWord)
        {
            lock (Loopback)
            {
                if (!IsOpen(handle)) return FT_STATUS.FT_INVALID_HANDLE;
                rxBytes = (uint) Loopback.Count;
                // Here the transmit count and the event status are always 0. D2XX reports the
                // bytes still waiting to be sent and any pending events.
                txBytes = 0;
                eventDWord = 0;
            }
            return FT_STATUS.FT_OK;
        }

        public static FT_STATUS Read(IntPtr handle, byte[] buffer, uint numBytesToRead, out uint numBytesRead)
        {
            numBytesRead = 0;
            lock (Loopback)
            {
                if (!IsOpen(handle)) return FT_STATUS.FT_INVALID_HANDLE;
                // This returns at once with whatever is queued, possibly nothing. D2XX waits for
                // the requested count until its read timeout runs out.
                while (numBytesRead < numBytesToRead && Loopback.Count > 0)
                    buffer[numBytesRead++] = Loopback.Dequeue();
            }
            return FT_STATUS.FT_OK;
        }

        public static FT_STATUS Write(IntPtr handle, byte[] buffer, uint numBytesToWrite, out uint numBytesWritten)
        {
            numBytesWritten = 0;
            lock (Loopback)
            {
                if (!IsOpen(handle)) return FT_STATUS.FT_INVALID_HANDLE;
                for (; numBytesWritten < numBytesToWrite; numBytesWritten++)
                    Loopback.Enqueue(buffer[numBytesWritten]);
            }
            return FT_STATUS.FT_OK;
        }

        private static bool IsOpen(IntPtr handle)
        {
            return _open && handle == DeviceHandle;
        }

        private static FT_STATUS Status(IntPtr handle)
        {
            lock (Loopback)
                return IsOpen(handle) ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;
        }
    }
}
