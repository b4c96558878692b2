// Stand-in for the FieldMax II meter's COM server (Fieldmax2DLLServerNET), which no registry
// here serves. It is a device driver: by default no probe is attached, and a USB scan fails
// with a COMException as the real server does without hardware. A test attaches a probe
// (serial number, wavelength and a function giving each power reading); the USB scan then
// reports it to the listener's event sink, and the data scan delivers its readings.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fieldmax2DLLServerNET
{
    public interface _IFM2DeviceEvents
    {
        string CallbackEvent { get; set; }
        string CallbackMessage { get; set; }
        short DeviceIndex { get; set; }
        string SerialNumber { get; set; }
        short ZeroDeviceTimeoutCounter { set; }
        void DisplayErrorToClient();
        void NotifyData(IFM2DeviceEvents CallbackData);
        void NotifyDeviceStatus(IFM2DeviceEvents CallbackData, cFM2Devices DeviceList);
        void DisplayZeroDeviceProgressToClient();
    }

    public interface IFM2DeviceEvents : _IFM2DeviceEvents
    {
    }

    public interface _IFM2Listener
    {
        IFM2DeviceEvents DeviceEvents { get; set; }
    }

    public class cFM2Listener : _IFM2Listener
    {
        public IFM2DeviceEvents DeviceEvents { get; set; }
    }

    public interface _IFM2Device
    {
        double LastData { get; }
        double Wavelength { get; }
        void RestartBatch();
    }

    public class cFM2Device : _IFM2Device
    {
        internal readonly Func<double> Read;
        public string SerialNumber { get; }
        public double Wavelength { get; }
        public double LastData { get; internal set; }

        public cFM2Device(string serialNumber, double wavelength, Func<double> read)
        {
            SerialNumber = serialNumber;
            Wavelength = wavelength;
            Read = read;
        }

        public void RestartBatch()
        {
            LastData = 0;
        }
    }

    public class cFM2Devices
    {
        /// <summary>The probes attached to this stand-in.</summary>
        public static List<cFM2Device> Attached { get; } = new List<cFM2Device>();

        internal IFM2DeviceEvents Sink;

        public _IFM2Device Item(ref string index)
        {
            return Attached[int.Parse(index)];
        }
    }

    public class cFM2ScanUSBForChange
    {
        /// <summary>Reports each attached probe to the listener's sink as "ProbeAdded".</summary>
        public void CheckTimer(ref _IFM2Listener listener)
        {
            if (cFM2Devices.Attached.Count == 0)
                throw new COMException("No FieldMax II probe attached");
            IFM2DeviceEvents sink = listener.DeviceEvents;
            cFM2Devices devices = new cFM2Devices { Sink = sink };
            sink.NotifyDeviceStatus(sink, devices);
            for (int i = 0; i < cFM2Devices.Attached.Count; i++)
            {
                sink.CallbackEvent = "ProbeAdded";
                sink.SerialNumber = cFM2Devices.Attached[i].SerialNumber;
                sink.DeviceIndex = (short)i;
                sink.NotifyData(sink);
            }
        }

        public void StopTimer()
        {
        }
    }

    public class cFM2ScanForData
    {
        Timer timer;

        /// <summary>Every 50 ms takes a reading from each probe and reports "MeasurementData".</summary>
        public void CheckTimer(ref cFM2Devices devices)
        {
            if (devices == null || cFM2Devices.Attached.Count == 0)
                throw new COMException("No FieldMax II probe attached");
            IFM2DeviceEvents sink = devices.Sink;
            cFM2Device[] probes = cFM2Devices.Attached.ToArray();   // the probes present when scanning starts
            timer = new Timer(_ =>
            {
                foreach (cFM2Device probe in probes)
                    probe.LastData = probe.Read();
                sink.CallbackEvent = "MeasurementData";
                sink.NotifyData(sink);
            }, null, 0, 50);
        }

        public void StopTimer()
        {
            timer?.Dispose();
        }
    }
}
