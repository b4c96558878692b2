/*
 * Wraps a beam profiler reached through BP209Function behind the library's Device contract. The
 * static GetDevices looks for the profiler driver DLL on disk, records whether it exists in
 * DriverPresent, and refreshes the shared serial list; it must run before a device is constructed
 * or opened, since without it DriverPresent stays false and Open only clears the flags. Open
 * builds a BP209Function for the chosen serial and then mirrors its IsOpen and Connected through
 * change events. The GetParam overloads route the names in FunctionList to the three Read helpers,
 * which read the centroid and intensity properties from that object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using Thorlabs.TLBP2.Interop;
using Thorlabs.BP2;

using Microsoft.Win32;
using SciChart.Charting.Model.DataSeries;

namespace CommsLibrary
{
    public class ThorBP209USBDevice : Device
    {
        /// <summary>
        /// Shared by every instance; set only by GetDevices, and it gates every call into
        /// baseDevice.
        /// </summary>
        static bool DriverPresent = false;
        /// <summary>
        /// GetDevices clears these and then replaces them with the collections BP209Function
        /// exposes; instances constructed earlier keep the dictionary they were given in
        /// base.DeviceList.
        /// </summary>
        static List<bp2_device> deviceInfo = new List<bp2_device>();
        static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        static ArrayList functionList = new ArrayList() 
        {
            { "GetXCentroid" },
            { "GetYCentroid" },
            { "GetIntensity" }
        };
        /// <summary>
        /// These hold the same series objects that BP209Function exposes, copied in Open, so a
        /// chart bound here shows the slit data that object fills.
        /// </summary>
        public XyDataSeries<double, double> boundXSlitdata;
        public XyDataSeries<double, double> boundYSlitdata;
        private BP209Function baseDevice;
        public static Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }
        public static ArrayList FunctionList
        {
            get { return functionList; }
        }

        /// <summary>
        /// Takes an unknown serial as well, so Open matches no other unit, while Connected and
        /// DeviceInstance are reset.
        /// </summary>
        string deviceName = "";
        public string DeviceName
        {
            get{ return deviceName; }
            set
            {
                if(DeviceList.ContainsKey(value))
                {
                    deviceName = value;
                    Connected = true;
                    // DeviceInstance takes the number stored against that serial in the shared
                    // list.
                    DeviceInstance = DeviceList[value];
                }
                else
                {
                    deviceName = value;
                    DeviceInstance = 0;
                    Connected = false;
                }
            }
        }
        /// <summary>
        /// Connected ends up true only if the serial is already in DeviceList, so GetDevices must
        /// have run first for the lookup in the DeviceName setter to succeed.
        /// </summary>
        public ThorBP209USBDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.ThorLabsBP209USB;
            DeviceName = deviceSN;
            base.DeviceList = deviceList;
            IsOpen = false;
        }

#region Utility Functions

        public static void GetDevices()
        {
            // Whether the driver is present depends only on this file existing at a fixed path; no
            // other search is made.
            string fileName = "C:\\Program Files\\IVI Foundation\\VISA\\WinNT\\Bin\\TLBP2_32.DLL";
            if(System.IO.File.Exists(fileName))
            {
                DriverPresent = true;
            }
            else
            {
                DriverPresent = false;
            }

            deviceList.Clear();
            deviceInfo.Clear();
            if (DriverPresent == true)
            {
                BP209Function.GetDevices();
                // These assignments make the static fields point at BP209Function's own
                // collections instead of filling the ones just cleared.
                deviceList = BP209Function.deviceList;
                deviceInfo = BP209Function.deviceInfo;
            }
            return;
        }

#endregion

#region Open Close

        /// <summary>
        /// If the driver is absent, Open only clears Connected and IsOpen; otherwise each call
        /// creates a new BP209Function for the current DeviceName.
        /// </summary>
        public override void Open()
        {

            if (DriverPresent == true)
            {
                baseDevice = new BP209Function(DeviceName);
                GC.Collect();
                Thread.Sleep(300);
                baseDevice.Open();
                // IsOpen is copied directly because the change handlers are attached only after
                // Open has returned.
                IsOpen = baseDevice.IsOpen;

                if (DriverPresent == true)
                {
                    baseDevice.ConnectedChanged += new BP209Function.ConnectedChangedSignature(baseDevice_ConnectedChanged);
                }

                if (DriverPresent == true)
                {
                    baseDevice.IsOpenChanged += new BP209Function.IsOpenChangedSignature(baseDevice_IsOpenChanged);
                }

                // The chart series are taken from the new BP209Function, so they are refreshed on
                // every Open.
                boundXSlitdata = baseDevice.boundXSlitdata;
                boundYSlitdata = baseDevice.boundYSlitdata;
                return;
            }
            else
            {
                Connected = false;
                IsOpen = false;
                return;
            }
        }
        /// <summary>
        /// With the driver present, Open must have run first, since baseDevice is set only there;
        /// the flags are then updated through the event handlers instead of here.
        /// </summary>
        public override void Close()
        {
            if (DriverPresent == true)
            {
                baseDevice.Close();
            }
            else
            {
                IsOpen = false;
                Connected = false;
            }
            return;
        }

#endregion

#region Get Methods

        /// <summary>
        /// Each name is tested with its own if on Contains, so a string naming several functions
        /// reads each of them and the last match wins, e.g. "GetXCentroid,GetIntensity" returns the
        /// intensity; an unmatched name returns false with param 0.
        /// </summary>
        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            float tempParam = float.NaN;
            param = 0;

            LastQuery = DateTime.Now;

            if (function.Contains("GetXCentroid"))
            {
                success = ReadXCentroid(out tempParam);
                // The cast truncates toward zero, so a centroid of 12.7 becomes 12.
                param = (int)tempParam;
                LastReply = DateTime.Now;
            }
            if (function.Contains("GetYCentroid"))
            {
                success = ReadYCentroid(out tempParam);
                param = (int)tempParam;
                LastReply = DateTime.Now;
            }
            if (function.Contains("GetIntensity"))
            {
                success = ReadIntensity(out tempParam);
                param = (int)tempParam;
                LastReply = DateTime.Now;
            }


            return success;
        }
        public override bool GetParam(string function, out float param)
        {
            bool success = false;
            param = float.NaN;

            LastQuery = DateTime.Now;
            if (function.Contains("GetXCentroid"))
            {
                success = ReadXCentroid(out param);
                LastReply = DateTime.Now;
            }
            if (function.Contains("GetYCentroid"))
            {
                success = ReadYCentroid(out param);
                LastReply = DateTime.Now;
            }
            if (function.Contains("GetIntensity"))
            {
                success = ReadIntensity(out param);
                LastReply = DateTime.Now;
            }

            return success;
        }
        /// <summary>
        /// float.ToString uses the current culture, so the decimal separator in the returned text
        /// depends on the machine's settings.
        /// </summary>
        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            float tempVal = float.NaN;
            param = "";
            LastQuery = DateTime.Now;

            if (function.Contains("GetXCentroid"))
            {
                success = ReadXCentroid(out tempVal);
                param = tempVal.ToString();
                LastReply = DateTime.Now;
            }
            if (function.Contains("GetYCentroid"))
            {
                success = ReadYCentroid(out tempVal);
                param = tempVal.ToString();
                LastReply = DateTime.Now;
            }
            if (function.Contains("GetIntensity"))
            {
                success = ReadIntensity(out tempVal);
                param = tempVal.ToString();
                LastReply = DateTime.Now;
            }

            return success;
        }

#region Private Factories

        /// <summary>
        /// Each Read helper always returns true; without the driver it reports 0 rather than
        /// failing, so callers cannot tell a missing driver from a real zero.
        /// </summary>
        private bool ReadXCentroid(out float centroid)
        {
            if (DriverPresent == true)
            {
                centroid = baseDevice.XCentroid;
            }
            else
            {
                centroid = 0;
            }
            return true;
        }
        private bool ReadYCentroid(out float centroid)
        {
            if (DriverPresent == true)
            {
                centroid = baseDevice.YCentroid;
            }
            else
            {
                centroid = 0;
            }
            return true;
        }
        private bool ReadIntensity(out float intensity)
        {
            if (DriverPresent == true)
            {
                intensity = baseDevice.Intensity;
            }
            else
            {
                intensity = 0;
            }
            return true;
        }

#endregion

#endregion

#region Event Handlers

        /// <summary>
        /// Both handlers copy the wrapped object's state into this device, keeping IsOpen and
        /// Connected in step after Open.
        /// </summary>
        void baseDevice_IsOpenChanged(object sender, EventArgs args)
        {
            IsOpen = baseDevice.IsOpen;
        }

        void baseDevice_ConnectedChanged(object sender, EventArgs args)
        {
            Connected = baseDevice.Connected;
        }

#endregion
    }
}
