using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace EVRAFEN.Tests
{
    /// <summary>
    /// Each test drives Product against its own detector stand-in (stubs/detector.sh).
    /// </summary>
    public class ProductTests : IDisposable
    {
        private readonly PseudoTerminals _detector;
        private readonly Product _product;
        private readonly ConcurrentQueue<byte[]> _packets = new ConcurrentQueue<byte[]>();

        public ProductTests()
        {
            var port = PseudoTerminals.NewPort();
            // The first word becomes the version and the remaining words become the band names.
            _detector = PseudoTerminals.Detector(port, "V2.07 LOW WIDE-BAND");
            _product = new Product((sender, e) => _packets.Enqueue(e.Data));
            Assert.True(_product.Open(port, 38400, 0));
        }

        public void Dispose()
        {
            _product.Close();
            _detector.Dispose();
        }

        [Fact]
        public void Identity()
        {
            string version, serial;
            Assert.True(_product.GetVersion(out version));
            Assert.Equal("V2.07", version);

            Assert.False(_product.GetSerialNumber(out serial));
            Assert.True(_product.SetSerialNumber("SN-47110"));
            Assert.True(_product.GetSerialNumber(out serial));
            Assert.Equal("SN-47110", serial);
        }

        [Fact]
        public void ModeAndKeyLock()
        {
            bool locked;
            Assert.True(_product.ChangeMode((byte) Product.Modes.Normal));
            Assert.True(_product.GetKeyLockStatus(out locked));
            Assert.True(locked);

            Assert.True(_product.Unlock(true));
            Assert.True(_product.GetKeyLockStatus(out locked));
            Assert.False(locked);

            Assert.True(_product.Unlock(false));
            Assert.True(_product.GetKeyLockStatus(out locked));
            Assert.True(locked);
        }

        [Fact]
        public void ThresholdAutoThresholdAndAutoDelta()
        {
            short threshold;
            bool auto;
            ushort delta;
            Assert.True(_product.SetThreshold(1000));
            Assert.True(_product.GetThreshold(out threshold));
            Assert.Equal(1000, threshold);

            Assert.True(_product.SetAutoThreshold(true));
            Assert.True(_product.GetAutoThreshold(out auto));
            Assert.True(auto);

            Assert.True(_product.SetAutoDelta(0x1234));
            Assert.True(_product.GetAutoDelta(out delta));
            Assert.Equal(0x1234, delta);
        }

        [Fact]
        public void RisingAndFallingDelay()
        {
            byte rising, falling;
            Assert.True(_product.SetRisingDelay(40));
            Assert.True(_product.SetFallingDelay(60));
            Assert.True(_product.GetRisingDelay(out rising));
            Assert.True(_product.GetFallingDelay(out falling));
            Assert.Equal(40, rising);
            Assert.Equal(60, falling);
        }

        [Fact]
        public void Bands()
        {
            byte count, band;
            BandDescription description;
            Assert.True(_product.GetNBands(out count));
            // The count is 2 because two band names were given.
            Assert.Equal(2, count);
            Assert.True(_product.GetBandDescription(0, out description));
            Assert.Equal(0, description.Index);
            Assert.Equal("LOW", description.Name);
            Assert.True(_product.GetBandDescription(1, out description));
            Assert.Equal(1, description.Index);
            Assert.Equal("WIDE-BAND", description.Name);
            Assert.True(_product.GetBandDescription(2, out description));
            Assert.Equal(2, description.Index);
            Assert.Null(description.Name);

            Assert.True(_product.SetBand(1));
            Assert.True(_product.GetBand(out band));
            Assert.Equal(1, band);
        }

        [Fact]
        public void AttenuationTakesTheEscapeBothWays()
        {
            byte attenuation;
            // 0x11 is DC1, so the value is escaped both in the SET frame and in the GET reply.
            Assert.True(_product.SetAttenuation(0x11));
            Assert.True(_product.GetAttenuation(out attenuation));
            Assert.Equal(0x11, attenuation);
        }

        [Fact]
        public void Audio()
        {
            byte onOff, volume, source, loader;
            short repeat;
            Assert.True(_product.SetAudioOnOff(1));
            Assert.True(_product.SetAudioVolume(80));
            Assert.True(_product.SetAudioSourceSelection(2));
            Assert.True(_product.SetSoundRepeatNumber(300));
            Assert.True(_product.SetSetSoundLoaderEnabled(1));

            Assert.True(_product.GetAudioOnOff(out onOff));
            Assert.True(_product.GetAudioVolume(out volume));
            Assert.True(_product.GetAudioSourceSelection(out source));
            Assert.True(_product.GetSoundRepeatNumber(out repeat));
            Assert.True(_product.GetSetSoundLoaderEnabled(out loader));
            Assert.Equal(new[] {1, 80, 2, 300, 1}, new int[] {onOff, volume, source, repeat, loader});
        }

        [Fact]
        public void ExternalAntennaAndDetectorSelection()
        {
            byte antenna, detector;
            Assert.True(_product.SetExternalAntenna(1));
            Assert.True(_product.SetDetectorSelection(3));
            Assert.True(_product.GetExternalAntenna(out antenna));
            Assert.True(_product.GetDetectorSelection(out detector));
            Assert.Equal(1, antenna);
            Assert.Equal(3, detector);
        }

        [Fact]
        public void ParamLoadSave()
        {
            Assert.True(_product.SetParamLoadSave(1));
        }

        [Fact]
        public void ReportsReachTheHandlerUntilReportingIsSetOff()
        {
            Assert.True(_product.SetReporting(true));
            Thread.Sleep(500);
            Assert.True(_product.SetReporting(false));
            // The pause lets reports already in flight arrive before they are counted.
            Thread.Sleep(200);
            var reports = _packets.Count(p => p[0] == (byte) Product.CommandIDs.REPORT);
            Assert.True(reports >= 2, reports + " reports");

            // If the count is still the same 300 ms later, the timer has stopped.
            Thread.Sleep(300);
            Assert.Equal(reports, _packets.Count(p => p[0] == (byte) Product.CommandIDs.REPORT));
        }

        [Fact]
        public void WriteFlashCodeReportsTheStatus()
        {
            byte status;
            Assert.True(_product.WriteFlashCode(0x00010100, 2, new uint[] {0x11223344, 0xDEADBEEF}, out status));
            Assert.Equal(0, status);
        }
    }

    public class ProductWithoutPortTests
    {
        [Fact]
        public void OpenWithoutAPortNameFails()
        {
            Assert.False(new Product((sender, e) => { }).Open("", 38400, 0));
        }

        [Fact]
        public void ACommandBeforeOpenFailsAfterItsWait()
        {
            string version;
            var watch = Stopwatch.StartNew();
            // Without Open the command still waits out its full time before failing.
            Assert.False(new Product((sender, e) => { }).GetVersion(out version));
            // The test expects at least 900 ms to pass and version to be left null.
            Assert.True(watch.ElapsedMilliseconds >= 900);
            Assert.Null(version);
        }
    }
}
