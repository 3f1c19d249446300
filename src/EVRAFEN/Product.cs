/*
 * Product drives a serial device through a one-byte command protocol. Each public method builds a
 * packet whose first byte is a CommandIDs value, followed by any arguments. It registers a wait
 * object for that id with SetWaitForEvent, sends the packet with SendPacket, then blocks in
 * WaitForResponse with a timeout argument of 1000. Getters decode the reply's Data array from
 * index 1 onward and return values through out parameters, while setters report only whether a
 * reply arrived. Every method returns false when no reply comes in time, and the wait object is
 * always registered before the packet is sent.
 */
using System;
using System.Text;

namespace EVRAFEN
{

    /// <summary>
    /// Adds no state of its own: all sending and reply matching go through the inherited
    /// SendPacket, SetWaitForEvent and WaitForResponse, and this class only fixes the packet layout
    /// of each command.
    /// </summary>
    public class Product : AddressableSerialProduct
    {
        /// <summary>
        /// Codes sent as the first byte of each packet and used as the key for SetWaitForEvent. The
        /// int casts in the byte[] initializers are constants that fit in a byte, so they compile
        /// without an explicit byte cast.
        /// </summary>
        public enum CommandIDs
        {
            GET_VERSION = 0x01,
            GET_SERIAL_NUMBER = 0x02,
            CHANGE_MODE = 0x03,
            UNLOCK = 0x05,
            GET_THRESHOLD = 0x06,
            SET_THRESHOLD = 0x07,
            GET_RISING_DELAY = 0x08,
            SET_RISING_DELAY = 0x09,
            GET_FALLING_DELAY = 0x0A,
            SET_FALLING_DELAY = 0x0B,
            SET_REPORTING = 0x0C,
            GET_BAND = 0x0D,
            SET_BAND = 0x0E,
            REPORT = 0x10,
            GET_ATTENUATION = 0x11,
            SET_ATTENUATION = 0x12,
            SET_AUTO_THRESHOLD = 0x13,
            GET_AUTO_THRESHOLD = 0x14,
            SET_AUTO_TRIGGER_MARGIN = 0x15,
            GET_AUTO_TRIGGER_MARGIN = 0x16,
            GET_N_BANDS = 0x18,
            GET_BAND_DESCRIPTION = 0x19,
            SET_AUDIO_ON_OFF = 0x1A,
            GET_AUDIO_ON_OFF = 0x1B,
            SET_AUDIO_VOLUME = 0x1C,
            GET_AUDIO_VOLUME = 0x1D,
            SET_SERIAL_NUMBER = 0x20,
            SET_EXTERNAL_ANTENNA = 0x21,
            GET_EXTERNAL_ANTENNA = 0x22,
            SET_DETECTOR_SELECTION = 0x23,
            GET_DETECTOR_SELECTION = 0x24,
            SET_SOUND_REPEAT_NUMBER = 0x25,
            GET_SOUND_REPEAT_NUMBER = 0x26,
            SET_AUDIO_SOURCE_SELECTION = 0x27,
            GET_AUDIO_SOURCE_SELECTION = 0x28,
            SET_PARAM_LOAD_SAVE = 0x29,
            SET_SOUND_LOADER_ENABLED = 0x2A,
            GET_SOUND_LOADER_ENABLED = 0x2B,
            GET_KEYLOCK_STATUS = 0x2C,
            WRITE_FLASH_CODE = 0xF1
        }

        /// <summary>
        /// Values for ChangeMode. ChangeMode takes a byte, so callers cast a Modes value when
        /// passing it.
        /// </summary>
        public enum Modes
        {
            Idle = 0,
            Normal = 1
        }

        /// <summary>
        /// Adds the caller's delegate to the inherited CommandHandler event; nothing in this class
        /// removes it again.
        /// </summary>
        public Product(CommandHandlerDelegate handler)
        {
            CommandHandler += handler;
        }

        public bool GetVersion(out string version)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_VERSION};
            // version stays null both on timeout and when the reply holds only one byte, yet in
            // the latter case the method still returns true.
            version = null;

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_VERSION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            var enc = new ASCIIEncoding();
            // The text starts after the first byte and leaves out the last one, so a 7-byte reply
            // yields 7 - 2 = 5 characters from indexes 1 to 5.
            if (waitObj.Data.Length > 1)
                version = enc.GetString(waitObj.Data, 1, waitObj.Data.Length - 2);

            return true;
        }

        public bool GetSerialNumber(out string serialNumber)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_SERIAL_NUMBER};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_SERIAL_NUMBER);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                serialNumber = "";
                return false;
            }

            var enc = new ASCIIEncoding();
            // Exactly eight bytes starting at index 1 are taken as the serial number, so the reply
            // must hold at least nine bytes.
            serialNumber = enc.GetString(waitObj.Data, 1, 8);

            // A '?' or a NUL anywhere in those eight characters is reported as failure, though
            // serialNumber still holds the decoded text.
            return !serialNumber.Contains("?") && !serialNumber.Contains("\0");
        }

        public bool ChangeMode(byte mode)
        {
            // The mode byte follows the id directly: 1 is Modes.Normal and 0 is Modes.Idle.
            byte[] txbuffer = {(int) CommandIDs.CHANGE_MODE, mode};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.CHANGE_MODE);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            // As in every setter here, success means only that a reply for this id arrived; its
            // content is not inspected.
            return true;
        }

        public bool Unlock(bool unlock)
        {
            // The packet is always six bytes long: the id, a flag byte and four zero bytes.
            byte[] txbuffer = {(int) CommandIDs.UNLOCK, 0x00, 0x00, 0x00, 0x00, 0x00};
            txbuffer[1] = (byte) (unlock ? 0x01 : 0x00);

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.UNLOCK);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetThreshold(out short threshold)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_THRESHOLD};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_THRESHOLD);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                threshold = 0;
                return false;
            }

            // The value needs only bytes 1 and 2, but the check demands more than three bytes in
            // total, so a three-byte reply gives false with threshold 0.
            if (waitObj.Data.Length > 3)
            {
                // BitConverter reads in host byte order, which is low byte first on little-endian
                // machines: Data[1]=0x34 and Data[2]=0x12 give 0x1234 = 4660.
                threshold = BitConverter.ToInt16(waitObj.Data, 1);
                return true;
            }
            threshold = 0;
            return false;
        }

        public bool SetThreshold(ushort threshold)
        {
            // SetThreshold takes a ushort while GetThreshold returns a short over the same two
            // bytes. On a little-endian host, 40000 = 0x9C40 is sent as 0x40, 0x9C and reads back
            // as -25536.
            byte[] bytes = BitConverter.GetBytes(threshold);

            byte[] txbuffer = {(int) CommandIDs.SET_THRESHOLD, bytes[0], bytes[1]};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_THRESHOLD);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetRisingDelay(out byte risingDelay)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_RISING_DELAY};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_RISING_DELAY);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                // 255 is the fallback on timeout and also serves as a no-value marker for the
                // reply below.
                risingDelay = 255;
                return false;
            }

            // A reply byte of 255 is passed out unchanged, but the method then returns false.
            risingDelay = waitObj.Data[1];
            return risingDelay != 255;
        }

        public bool SetRisingDelay(byte risingDelay)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_RISING_DELAY, risingDelay};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_RISING_DELAY);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetFallingDelay(out byte fallingDelay)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_FALLING_DELAY};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_FALLING_DELAY);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                fallingDelay = 0;
                return false;
            }

            // Unlike GetRisingDelay, any byte value counts as success here, and the timeout
            // fallback is 0 rather than 255.
            fallingDelay = waitObj.Data[1];
            return true;
        }

        public bool SetFallingDelay(byte fallingDelay)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_FALLING_DELAY, fallingDelay};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_FALLING_DELAY);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool SetReporting(bool on)
        {
            // true is sent as 1 and false as 0.
            byte[] txbuffer = {(int) CommandIDs.SET_REPORTING, (byte) (on?1:0)};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_REPORTING);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetBand(out byte band)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_BAND};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_BAND);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                band = 0;
                return false;
            }

            // The band is the single byte after the id. GetNBands reports how many bands exist,
            // and GetBandDescription gives the name for an index.
            band = waitObj.Data[1];
            return true;
        }

        public bool SetBand(byte band)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_BAND, band};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_BAND);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetAttenuation(out byte attenuation)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_ATTENUATION};
            // Assigned up front so that the timeout path can return without setting the out
            // parameter.
            attenuation = 0;

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_ATTENUATION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            attenuation = waitObj.Data[1];

            return true;
        }

        public bool SetAttenuation(byte attenuation)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_ATTENUATION, attenuation};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_ATTENUATION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetAutoThreshold(out bool on)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_AUTO_THRESHOLD};
            on = false;

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_AUTO_THRESHOLD);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            // Any nonzero byte counts as on.
            on = waitObj.Data[1] != 0;

            return true;
        }

        public bool GetAutoDelta(out ushort delta)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_AUTO_TRIGGER_MARGIN};
            delta = 0;
            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_AUTO_TRIGGER_MARGIN);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            // Uses BitConverter's host order, which matches SetAutoDelta's explicit low-byte-first
            // layout on little-endian machines.
            delta = BitConverter.ToUInt16(waitObj.Data, 1);
            return true;
        }

        public bool SetAutoDelta(ushort delta)
        {
            // delta & 0xFF is the low byte and delta >> 8 the high byte, so 300 = 0x012C is sent
            // as 0x2C then 0x01 on any host.
            byte[] txbuffer = {(int) CommandIDs.SET_AUTO_TRIGGER_MARGIN, (byte) (delta & 0xFF), (byte) ((delta >> 8) & 0xFF)};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_AUTO_TRIGGER_MARGIN);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetNBands(out byte nBands)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_N_BANDS};
            nBands = 0;

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_N_BANDS);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            // After a timeout nBands is 0, which only the return value distinguishes from a device
            // reporting zero bands.
            nBands = waitObj.Data[1];

            return true;
        }

        public bool GetBandDescription(byte index, out BandDescription description)
        {
            // The requested index goes in byte 1. The stored Index is the one echoed in the reply,
            // not the argument.
            byte[] txbuffer = {(int) CommandIDs.GET_BAND_DESCRIPTION, index};

            description = null;

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_BAND_DESCRIPTION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            // description is created as soon as any reply arrives, so a true result with a null
            // Name means the reply was too short to carry text.
            description = new BandDescription()
                {
                    Index = waitObj.Data[1]
                };

            var enc = new ASCIIEncoding();
            // Text needs more than three bytes: the id, the index, at least one character and a
            // final byte that is not decoded.
            if (waitObj.Data.Length <= 3)
                return true;
            // Characters start at index 2 and stop one byte before the end, so a 10-byte reply
            // yields 10 - 3 = 7 characters, which Trim then strips of surrounding whitespace.
            description.Name = enc.GetString(waitObj.Data, 2, waitObj.Data.Length - 3);
            description.Name = description.Name.Trim();
            return true;
        }

        public bool SetAutoThreshold(bool on)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_AUTO_THRESHOLD, (byte) (on ? 1 : 0)};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_AUTO_THRESHOLD);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool SetAudioOnOff(byte onoff)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_AUDIO_ON_OFF, onoff};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_AUDIO_ON_OFF);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetAudioOnOff(out byte onoff)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_AUDIO_ON_OFF};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_AUDIO_ON_OFF);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                // 255 is only the timeout fallback; a reply byte of 255 is still reported as
                // success.
                onoff = 255;
                return false;
            }

            onoff = waitObj.Data[1];

            return true;
        }

        public bool SetAudioVolume(byte volume)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_AUDIO_VOLUME, volume};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_AUDIO_VOLUME);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetAudioVolume(out byte volume)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_AUDIO_VOLUME};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_AUDIO_VOLUME);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                // Same 255 timeout fallback as GetAudioOnOff, with any reply byte accepted.
                volume = 255;
                return false;
            }

            volume = waitObj.Data[1];

            return true;
        }

        public bool SetSerialNumber(string serialNumber)
        {
            // len counts characters, and ASCIIEncoding yields one byte per character, so it also
            // equals the number of bytes copied.
            var len = serialNumber.Length;
            var enc = new ASCIIEncoding();
            // Characters outside ASCII are encoded as '?', which GetSerialNumber rejects when
            // reading the number back.
            var bytes = enc.GetBytes(serialNumber);
            // A fixed nine-byte packet holds the id plus eight serial bytes, matching the eight
            // characters GetSerialNumber reads. A shorter string leaves trailing zero bytes, which
            // GetSerialNumber's NUL check then reports as failure.
            byte[] txbuffer = new byte[9];
            txbuffer[0] = (int) CommandIDs.SET_SERIAL_NUMBER;
            Array.Copy(bytes, 0, txbuffer, 1, len);

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_SERIAL_NUMBER);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool SetExternalAntenna(byte antenna)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_EXTERNAL_ANTENNA, antenna};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_EXTERNAL_ANTENNA);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetExternalAntenna(out byte antenna)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_EXTERNAL_ANTENNA};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_EXTERNAL_ANTENNA);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                // 255 on timeout; otherwise the raw reply byte, accepted whatever its value.
                antenna = 255;
                return false;
            }

            antenna = waitObj.Data[1];
            return true;
        }

        public bool SetDetectorSelection(byte detector)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_DETECTOR_SELECTION, detector};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_DETECTOR_SELECTION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetDetectorSelection(out byte detector)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_DETECTOR_SELECTION};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_DETECTOR_SELECTION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                // 255 on timeout; otherwise the raw reply byte, accepted whatever its value.
                detector = 255;
                return false;
            }

            detector = waitObj.Data[1];
            return true;
        }

        public bool SetSoundRepeatNumber(short count)
        {
            // Sent in BitConverter's host order, the same order GetSoundRepeatNumber reads it in.
            // On a little-endian host, 500 = 0x01F4 is sent as 0xF4, 0x01.
            byte[] bytes = BitConverter.GetBytes(count);

            byte[] txbuffer = {(int) CommandIDs.SET_SOUND_REPEAT_NUMBER, bytes[0], bytes[1]};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_SOUND_REPEAT_NUMBER);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetSoundRepeatNumber(out short count)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_SOUND_REPEAT_NUMBER};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_SOUND_REPEAT_NUMBER);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                count = 0;
                return false;
            }

            // Decoded back into a short, so negative counts sent by SetSoundRepeatNumber come back
            // unchanged.
            count = BitConverter.ToInt16(waitObj.Data, 1);
            return true;
        }

        public bool SetAudioSourceSelection(byte on)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_AUDIO_SOURCE_SELECTION, on};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_AUDIO_SOURCE_SELECTION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetAudioSourceSelection(out byte on)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_AUDIO_SOURCE_SELECTION};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_AUDIO_SOURCE_SELECTION);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                on = 0;
                return false;
            }

            on = waitObj.Data[1];
            return true;
        }

        public bool SetParamLoadSave(byte on)
        {
            // The byte is passed through as given; this class defines no named values for it.
            byte[] txbuffer = {(int) CommandIDs.SET_PARAM_LOAD_SAVE, on};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_PARAM_LOAD_SAVE);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool SetSetSoundLoaderEnabled(byte on)
        {
            byte[] txbuffer = {(int) CommandIDs.SET_SOUND_LOADER_ENABLED, on};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.SET_SOUND_LOADER_ENABLED);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
                return false;

            return true;
        }

        public bool GetSetSoundLoaderEnabled(out byte on)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_SOUND_LOADER_ENABLED};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_SOUND_LOADER_ENABLED);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                on = 0;
                return false;
            }

            // The raw byte is returned without interpretation, with 0 as the timeout fallback.
            on = waitObj.Data[1];
            return true;
        }

        /// <summary>
        /// Retrieve the current state of the key lock function
        /// </summary>
        /// <param name="status">True is locked, false is unlocked</param>
        /// <returns>True on success</returns>
        public bool GetKeyLockStatus(out bool status)
        {
            byte[] txbuffer = {(int) CommandIDs.GET_KEYLOCK_STATUS};

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.GET_KEYLOCK_STATUS);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                status = false;
                return false;
            }

            // Only exactly 0x01 counts as locked; any other reply byte gives status false with a
            // true result.
            status = waitObj.Data[1] == 0x01;
            return true;
        }

        public bool WriteFlashCode(UInt32 address, UInt16 length, UInt32[] packet, out byte status)
        {
            // The packet is a 7-byte header (id, 4 address bytes, 2 length bytes) and 4 bytes per
            // word. length 16 gives 16*4+7 = 71 bytes. The arithmetic is done as int, so a UInt16
            // length cannot overflow.
            var bufferLength = (length*4) + 7;
            var txbuffer = new byte[bufferLength];

            txbuffer[0] = (int) CommandIDs.WRITE_FLASH_CODE;
            var bytes = BitConverter.GetBytes(address);
            // The address goes low byte first. 0x00012345 is sent as 0x45, 0x23, 0x01, 0x00.
            txbuffer[1] = bytes[0];
            txbuffer[2] = bytes[1];
            txbuffer[3] = bytes[2];
            txbuffer[4] = bytes[3];
            var lenBytes = BitConverter.GetBytes(length);
            txbuffer[5] = lenBytes[0];
            txbuffer[6] = lenBytes[1];

            int index = 7;
            // packet must hold at least length words. Each word is appended as four bytes in
            // BitConverter's host order, moving index from 7 to 7 + 4*length.
            for (int i = 0; i < length; i++)
            {
                var packBytes = BitConverter.GetBytes(packet[i]);
                txbuffer[index++] = packBytes[0];
                txbuffer[index++] = packBytes[1];
                txbuffer[index++] = packBytes[2];
                txbuffer[index++] = packBytes[3];
            }

            WaitForObject waitObj = SetWaitForEvent((int) CommandIDs.WRITE_FLASH_CODE);
            SendPacket(txbuffer);
            if (!WaitForResponse(waitObj, 1000))
            {
                // 255 is the timeout fallback. Otherwise status is the device's reply byte at
                // index 1, returned with true and not interpreted.
                status = 255;
                return false;
            }

            status = waitObj.Data[1];

            return true;
        }
    }
}
