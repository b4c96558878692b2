/*
 * Drives a power meter found as a VISA USB resource through a NationalInstruments
 * MessageBasedSession. The static GetDevices lists the local USB resources and keys each one whose
 * second field contains ThorLabsVendorID by its fourth field, the serial. Open searches the
 * resource list again for a name containing DeviceName and opens a session on the first match.
 * ReadPower sends a READ? query over that session, and the GetParam overloads convert the parsed
 * float to int or text for the ReadPower function name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Globalization;
using NationalInstruments.VisaNS;

namespace CommsLibrary
{
    public class ThorPM100USBDevice : Device
    {
        private const string ThorLabsVendorID = "1313";
        /// <summary>
        /// The value stored for each serial is the resource's position in the full USB list, not a
        /// count of matching meters.
        /// </summary>
        static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        static ArrayList functionList = new ArrayList() 
        {
            { "ReadPower" }
        };
        /// <summary>
        /// Null until Open succeeds; Close disposes it but leaves the reference set.
        /// </summary>
        MessageBasedSession deviceSession;

        public static Dictionary<string, int> DeviceList
        {
            get { return deviceList; }
        }
        public static ArrayList FunctionList
        {
            get { return functionList; }
        }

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
        /// Connected is forced to false after the DeviceName setter runs, so a newly built device
        /// reports disconnected even when its serial is listed.
        /// </summary>
        public ThorPM100USBDevice(string deviceSN)
        {
            TypeOfDevice = DeviceType.ThorLabsPM100USB;
            this.DeviceName = deviceSN;
            base.DeviceList = deviceList;
            Connected = false;
        }

#region Utility Functions

        public static void GetDevices()
        {
            deviceList.Clear();

            string[] devices = null;
            try
            {
                // An enumeration failure is swallowed and leaves the list empty.
                devices = ResourceManager.GetLocalManager().FindResources("USB?*");
            }
            catch
            { }
            if (devices != null && devices.Length > 0)
            {
                for(int i = 0; i < devices.Length; i++)
                {
                    // A VISA USB resource such as "USB0::0x1313::0x8078::SN1::INSTR" splits into
                    // USB0, 0x1313, 0x8078, SN1 and INSTR, because the empty entries between the
                    // double colons are dropped; index 1 is then tested against the vendor
                    // constant and index 3 becomes the key.
                    string[] infovec = devices[i].Split(new char[] { ':', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (infovec[1].Contains(ThorLabsVendorID))
                    {
                        // Dictionary.Add throws ArgumentException if two resources share the same
                        // serial field.
                        deviceList.Add(infovec[3], i);
                    }
                }
            }

        }

#endregion

#region Open Close

        /// <summary>
        /// The resource list is fetched again here, so Open does not depend on GetDevices having
        /// run.
        /// </summary>
        public override void Open()
        {
            string[] devices = null;
            try
            {
                devices = ResourceManager.GetLocalManager().FindResources("USB?*");
            }
            catch
            { }
            if (devices != null)
            {
                foreach (string device in devices)
                {
                    // A substring test: the first resource whose name contains DeviceName is
                    // opened and the loop ends.
                    if (device.Contains(DeviceName))
                    {
                        try
                        {
                            // A failed open, or a resource that is not message-based and so fails
                            // the cast, is caught and leaves both flags false.
                            deviceSession = (MessageBasedSession)ResourceManager.GetLocalManager().Open(device);
                        }
                        catch
                        {
                            Connected = false;
                            IsOpen = false;
                            return;
                        }
                        Connected = true;
                        IsOpen = true;
                        return;
                    }
                    else
                    {
                        // A non-matching entry resets the flags but the search continues, so the
                        // flags end false only if no later entry matches.
                        Connected = false;
                        IsOpen = false;
                    }
                }
            }
            else
            {
                Connected = false;
                IsOpen = false;
            }
            return;
        }
        /// <summary>
        /// Only IsOpen is cleared; Connected keeps its last value.
        /// </summary>
        public override void Close()
        {
            if (deviceSession != null && IsOpen == true)
            {
                deviceSession.Dispose();
                IsOpen = false;
            }
        }

#endregion

#region Get Methods

        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            float tempParam = float.NaN;

            param = 0;

            LastQuery = DateTime.Now;
            if(function.Contains("ReadPower"))
            {
                success = ReadPower(out tempParam);
                // The cast truncates toward zero, so a reading of 0.00123 becomes 0; use the float
                // overload for small powers.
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
            if(function.Contains("ReadPower"))
            {
                success = ReadPower(out param);
                LastReply = DateTime.Now;
            }

            return success;
        }
        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            float tempParam = float.NaN;
            param = "";
            LastQuery = DateTime.Now;
            if (function.Contains("ReadPower"))
            {
                success = ReadPower(out tempParam);
                // The value is parsed with the invariant culture but turned back into text with
                // the current culture, so the separator can differ from the meter's reply.
                param = tempParam.ToString();
                LastReply = DateTime.Now;
            }

            return success;
        }

#region Private Factories

        /// <summary>
        /// Returns false with power 0 if the session is not open, the query throws, or the reply
        /// does not parse.
        /// </summary>
        private bool ReadPower(out float power)
        {
            string strPower = string.Empty;
            float tempPower = 0;
            
            if (IsOpen == true)
            {
                LastQuery = DateTime.Now;
                try
                {
                    // The query writes the command and returns the meter's reply as text.
                    strPower = deviceSession.Query("READ?\n");
                }
                catch
                {
                    power = 0;
                    return false;
                }
                // NumberStyles.Any with the invariant format accepts replies in exponent form, so
                // "1.234E-03" parses to 0.001234.
                if(!float.TryParse(strPower, NumberStyles.Any, CultureInfo.InvariantCulture.NumberFormat, out tempPower))
                {
                    power = 0;
                    return false;
                }
                else
                {
                    power = tempPower;
                }
            }
            else
            {
                power = 0;
                return false;
            }

            return true;
        }
        /// <summary>
        /// This helper turns the two-character text \n and \r into real control characters, and the
        /// next helper reverses that.
        /// </summary>
        private string ReplaceCommonEscapeSequences(string s)
        {
            return s.Replace("\\n", "\n").Replace("\\r", "\r");
        }
        private string InsertCommonEscapeSequences(string s)
        {
            return s.Replace("\n", "\\n").Replace("\r", "\\r");
        }

#endregion

#endregion

    }
}
