/*
 * Supplies the shared state of every instrument driver and default behaviour that does nothing:
 * Open is empty, Close clears both flags, and each send or read reports failure. Drivers such as
 * the serial laser link override the virtual members, while the base state and the empty
 * GetDevices are used as they stand.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CommsLibrary
{
    /// <summary>
    /// Base of every instrument driver, and the plain slot that fills the empty entries of
    /// Devices.DeviceArray: as a slot it opens nothing, reads nothing and sends nothing.
    /// </summary>
    public class Device : IDevice
    {
        public DeviceType TypeOfDevice { get; set; } = DeviceType.Undefined;
        public int DeviceInstance { get; set; }
        public string DeviceName { get; set; } = "";
        public bool Connected { get; set; }
        public bool IsOpen { get; set; }
        public DateTime LastReply { get; set; }
        public DateTime LastQuery { get; set; }
        public Dictionary<string, int> DeviceList { get; set; } = new Dictionary<string, int>();
        public ArrayList FunctionList { get; } = new ArrayList();

        /// <summary>
        /// Not virtual, so a driver cannot override it.
        /// </summary>
        public void GetDevices()
        {
        }

        public virtual void Open()
        {
        }

        public virtual void Close()
        {
            // Both flags drop together, so no state is left where a device reads as connected but
            // not open.
            Connected = IsOpen = false;
        }

        public virtual bool SendCommand(string command)
        {
            return false;
        }

        /// <summary>
        /// Every GetParam default returns false with an empty or zero value, so a caller that
        /// ignores the result still gets a defined value.
        /// </summary>
        public virtual bool GetParam(string function, out string param)
        {
            param = "";
            return false;
        }

        public virtual bool GetParam(string function, out int param)
        {
            param = 0;
            return false;
        }

        public virtual bool GetParam(string function, out float param)
        {
            param = 0;
            return false;
        }
    }
}
