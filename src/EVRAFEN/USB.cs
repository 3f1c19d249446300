/*
 * USB opens one FTDI device through the FTD2XX_NET wrapper, configures it as an 8-bit, no-parity,
 * no-flow-control serial link, and exchanges raw bytes with it. Open must succeed before Read,
 * Write or Close, since all three act on the handle it stores. BaudRate and SetStopBits only take
 * effect when set before Open. Read takes only what is already queued. ReceivedDataEventArgs
 * simply wraps a byte array as EventArgs.
 */
#region

using System;
using System.Linq;
using FTD2XX_NET;

#endregion

namespace EVRAFEN
{
    public class ReceivedDataEventArgs : EventArgs
    {
        public readonly byte[] Data;

        public ReceivedDataEventArgs(byte[] data)
        {
            Data = data;
        }
    }

    internal class USB
    {
        public uint BaudRate = 38400;

        private IntPtr _ftHandle;
        public string SerialNumber = "";
        /// <summary>
        /// Holds the stop-bit constant passed to SetDataCharacteristics. It keeps its default until
        /// SetStopBits is given 1 or 2.
        /// </summary>
        private byte _stopBits;

        public bool Open(uint devnum)
        {
            FTD2XX.DeviceListInfoNode[] DeviceList;
            uint NumDevices = 0;
            // The device list is fetched first so that the entry at devnum can supply the serial
            // number once the port is configured.
            FTD2XX.GetDeviceInfoList(out DeviceList, ref NumDevices);

            if (FTD2XX.Open(devnum, ref _ftHandle) != FTD2XX.FT_STATUS.FT_OK)
                return false;

            // RTS is held low while baud rate, framing and flow control are set. It is raised only
            // once the port is fully configured. Any failure closes the handle and returns false.
            if (!ClrRts() || !SetBaudRate(BaudRate) || !SetDataParms() || !SetFlowControl() || !SetRts())
            {
                FTD2XX.Close(_ftHandle);
                return false;
            }

            // Only the first eight characters of the FTDI serial number are kept.
            SerialNumber = DeviceList[devnum].SerialNumber.Substring(0, 8);

            return true;
        }

        private bool SetBaudRate(uint dwBaudRate)
        {
            if (FTD2XX.SetBaudRate(_ftHandle, dwBaudRate) != FTD2XX.FT_STATUS.FT_OK)
                return false;
            return true;
        }

        public bool SetStopBits(int bits)
        {
            // Values other than 1 and 2 leave _stopBits unchanged, and the method returns true in
            // every case.
            switch (bits)
            {
                case 1:
                    _stopBits = FTD2XX.FT_STOP_BITS.FT_STOP_BITS_1;
                    break;
                case 2:
                    _stopBits = FTD2XX.FT_STOP_BITS.FT_STOP_BITS_2;
                    break;
            }
            return true;
        }

        private bool SetDataParms()
        {
            if (FTD2XX.SetDataCharacteristics(_ftHandle, FTD2XX.FT_DATA_BITS.FT_BITS_8, _stopBits, FTD2XX.FT_PARITY.FT_PARITY_NONE) !=
                FTD2XX.FT_STATUS.FT_OK)
                return false;
            return true;
        }

        private bool SetFlowControl()
        {
            if (FTD2XX.SetFlowControl(_ftHandle, FTD2XX.FT_FLOW_CONTROL.FT_FLOW_NONE, 0, 0) != FTD2XX.FT_STATUS.FT_OK)
                return false;
            return true;
        }

        private bool SetRts()
        {
            if (FTD2XX.SetRts(_ftHandle) != FTD2XX.FT_STATUS.FT_OK)
                return false;
            return true;
        }

        private bool ClrRts()
        {
            if (FTD2XX.ClrRts(_ftHandle) != FTD2XX.FT_STATUS.FT_OK)
                return false;
            return true;
        }

        public void Close()
        {
            // RTS is dropped before the handle is closed, reversing the last step of Open.
            ClrRts();
            FTD2XX.Close(_ftHandle);
        }

        private string[] GetList()
        {
            FTD2XX.DeviceListInfoNode[] DeviceList;
            uint NumDevices = 0;
            FTD2XX.GetDeviceInfoList(out DeviceList, ref NumDevices);
            var ret = new string[DeviceList.Length];
            for (int i = 0; i < DeviceList.Length; i++)
                ret[i] = DeviceList[i].Description;
            return ret;
        }

        public int Read(ref byte[] buffer, uint maxlen)
        {
            uint RxBytes = 0;
            uint TxBytes = 0;
            uint EventDWord = 0;

            // A fresh buffer of maxlen bytes replaces the caller's array on every call, even when
            // nothing is read.
            buffer = new byte[maxlen];

            FTD2XX.GetStatus(_ftHandle, ref RxBytes, ref TxBytes, ref EventDWord);
            uint NumBytesRead;
            if (RxBytes > 0)
            {
                // Reads no more than is queued and no more than maxlen. With 100 bytes queued and
                // maxlen 64, 64 are read and the other 36 wait for the next call.
                if (FTD2XX.Read(_ftHandle, buffer, Math.Min(RxBytes, maxlen), out NumBytesRead) == FTD2XX.FT_STATUS.FT_OK)
                    return (int) NumBytesRead;
            }
            // -1 covers both an empty receive queue and a failed read.
            return -1;
        }

        public int Write(byte[] buffer, uint length)
        {
            uint NumBytesWritten;
            if (FTD2XX.Write(_ftHandle, buffer, length, out NumBytesWritten) == FTD2XX.FT_STATUS.FT_OK)
                return (int) NumBytesWritten;
            // Failure is reported as 0xFFFF (65535) rather than a negative value, so callers must
            // compare against that number.
            return 0xFFFF;
        }
    }
}
