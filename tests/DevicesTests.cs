using System;
using System.Linq;
using System.Threading.Tasks;
using CommsLibrary;
using Fieldmax2DLLServerNET;
using NationalInstruments.VisaNS;
using OmniDriver;
using Xunit;

// The device classes keep static device lists and the stand-ins static attached instruments,
// so these tests run one at a time and detach what they attached.
[CollectionDefinition("Devices", DisableParallelization = true)]
public class DevicesCollection { }

[Collection("Devices")]
public class DevicesTests
{
    [Fact]
    public void Registry_CloseAllDevices_SkipsLaserAndSpectrometer_ClearDeviceArray_RefillsSlots()
    {
        // The registry is constructed before its static DeviceArray is indexed. The spectrometer
        // row must already have a second slot.
        new Devices();
        var meter = new Device { TypeOfDevice = DeviceType.ThorlabsPowerMeter, IsOpen = true };
        var spectrometer = new Device { TypeOfDevice = DeviceType.USB2000Spectrometer, IsOpen = true };
        Devices.DeviceArray[(int)DeviceType.ThorlabsPowerMeter][0] = meter;
        Devices.DeviceArray[(int)DeviceType.USB2000Spectrometer][1] = spectrometer;

        Devices.CloseAllDevices();
        Assert.False(meter.IsOpen);
        Assert.True(spectrometer.IsOpen);

        Devices.ClearDeviceArray();
        // ClearDeviceArray rebuilds one row per DeviceType: two closed plain Device slots for the
        // spectrometer, and none for the laser.
        Assert.Equal(Enum.GetNames(typeof(DeviceType)).Length, Devices.DeviceArray.Length);
        Assert.Equal(2, Devices.DeviceArray[(int)DeviceType.USB2000Spectrometer].Length);
        Assert.Null(Devices.DeviceArray[(int)DeviceType.Laser]);
        Assert.All(Devices.DeviceArray.Where(a => a != null).SelectMany(a => a),
            d => Assert.True(d.GetType() == typeof(Device) && !d.IsOpen));
    }

    [Fact]
    public void ThorPM100_ReadsPowerFromReply_AndFailsOnNonNumber()
    {
        string reply = "1.25E-3\n";
        // The query function reads the captured reply on every call, so reassigning reply below
        // changes what the meter answers.
        ResourceManager.Attach("USB0::0x1313::0x8078::P0001234::INSTR", q => q == "READ?\n" ? reply : "");
        try
        {
            ThorPM100USBDevice.GetDevices();
            var unlisted = new ThorPM100USBDevice("P0009999");
            // A serial that is not among the attached VISA resources fails to open without
            // throwing.
            unlisted.Open();
            Assert.False(unlisted.IsOpen);
            var meter = new ThorPM100USBDevice("P0001234");
            meter.Open();
            Assert.True(meter.IsOpen);
            Assert.True(meter.GetParam("ReadPower", out float power));
            Assert.Equal(1.25e-3f, power);

            reply = "ERR\n";
            Assert.False(meter.GetParam("ReadPower", out power));
            // A reply that is not a number fails the read and leaves power at 0.
            Assert.Equal(0f, power);
            meter.Close();
            Assert.False(meter.GetParam("ReadPower", out power));
        }
        finally
        {
            ResourceManager.DetachAll();
            // Refreshing after the detach empties the static list for later tests.
            ThorPM100USBDevice.GetDevices();
        }
    }

    [Fact]
    public void FieldMaxII_DetectsProbe_AndReadsPowerAndWavelength()
    {
        cFM2Devices.Attached.Add(new cFM2Device("FM0042", 532, () => 0.125));
        try
        {
            var meter = new FieldMaxIIDevice();
            Assert.True(meter.Connected);
            Assert.Equal(0, FieldMaxIIDevice.DeviceList["FM0042"]);
            // Connected only means the probe was found; reads need Open first.
            Assert.False(meter.GetParam("ReadPower", out float power));   // not open yet

            meter.Open();
            Assert.True(meter.GetParam("ReadPower", out power));
            Assert.Equal(0.125f, power);
            Assert.True(meter.GetParam("ReadWavelength", out float nm));
            Assert.Equal(532f, nm);
            meter.Close();

            // A second object created after Close finds and opens the same probe again.
            var second = new FieldMaxIIDevice();
            Assert.True(second.Connected);
            second.Open();
            Assert.True(second.GetParam("ReadPower", out power));
        }
        finally
        {
            cFM2Devices.Attached.Clear();
        }
    }

    // 64 pixels at 500 + 2 nm each; pixel 20 (the dark reference) reads dark counts and the rest
    // 100, pixel 40 adds countsPerMs for every millisecond of integration.
    static USB2000SpectrometerDevice AttachSpectrometer(double countsPerMs, double dark = 100)
    {
        NETWrapper.Attached.Add(new NETWrapper.Spectrometer
        {
            SerialNumber = "USB2G1234",
            Name = "USB2000+",
            Wavelengths = Enumerable.Range(0, 64).Select(i => 500.0 + 2 * i).ToArray(),
            Measure = us => Enumerable.Range(0, 64).Select(i => i == 40 ? 100 + countsPerMs * us / 1000 : i == 20 ? dark : 100).ToArray(),
        });
        USB2000SpectrometerDevice.GetDevices();
        var spectrometer = new USB2000SpectrometerDevice("USB2G1234");
        spectrometer.Open();
        return spectrometer;
    }

    static void DetachSpectrometers()
    {
        NETWrapper.Attached.Clear();
        USB2000SpectrometerDevice.GetDevices();
    }

    [Fact]
    public void USB2000_FindsSpectrumPeak()
    {
        try
        {
            // At the 20 ms start, pixel 40 reads 100 + 50 × 20 = 1100. Minus the 100 dark pixel
            // that is 1000, inside 500..2500, so the time stays. Pixel 40 lies at 500 + 2 × 40 =
            // 580 nm.
            var spectrometer = AttachSpectrometer(50);
            double[] shown = null;
            spectrometer.SpectrometerDataAvailable += (x, y, name, peak, index, count) => shown = y;
            Assert.True(spectrometer.GetParam("PeakWavelength", out float nm));
            Assert.Equal(580f, nm);
            Assert.Equal(40, spectrometer.peakIndex);
            Assert.Equal(1000, spectrometer.peakCount);
            // The spectrum handed to SpectrometerDataAvailable is expected to top out at 800, not
            // at peakCount.
            Assert.Equal(800, shown.Max());
        }
        finally { DetachSpectrometers(); }
    }

    [Fact]
    public void USB2000_BaselinePixelFarAboveTheRest_FailsTheReadInsteadOfHanging()
    {
        try
        {
            var spectrometer = AttachSpectrometer(50, dark: 5000);
            // With dark at 5000 every corrected count stays negative. The five-second Wait turns a
            // hang into a failed assertion.
            var read = Task.Run(() => spectrometer.GetParam("PeakCount", out int _));
            Assert.True(read.Wait(5000));
            Assert.False(read.Result);
        }
        finally { DetachSpectrometers(); }
    }

    // Auto-integration from 20 ms: within 500..2500 counts it stops, too dim adds 20 ms up to
    // 80, too bright takes 1 ms off.
    [Theory]
    [InlineData(10, 60, 600)]
    [InlineData(2, 80, 160)]
    [InlineData(150, 16, 2400)]
    public void USB2000_AutoIntegration_StepsTimeIntoCountWindow(double countsPerMs, int time, int count)
    {
        try
        {
            // Traces for the three cases: 10/ms gives 200, then 400, then 600 at 60 ms. 2/ms
            // reaches only 160 at the 80 ms cap. 150/ms starts at 3000 and loses 150 per ms,
            // reaching 2400 at 16 ms.
            var spectrometer = AttachSpectrometer(countsPerMs);
            Assert.True(spectrometer.GetParam("PeakCount", out int peakCount));
            Assert.Equal(count, peakCount);
            Assert.Equal(time, spectrometer.integrate_time);
        }
        finally { DetachSpectrometers(); }
    }
}
