using System;
using System.Collections.Generic;
using Fieldmax2DLLServerNET;
using NationalInstruments.VisaNS;

namespace CommsLibrary
{
    #region Devices
    /// <summary>
    /// Provides an array of all devices and functions to enable convenient access and so on
    /// </summary>
    public class Devices
    {
        #region Data
        /// <summary>
        /// An array providing easy access to all device arrays
        /// </summary>
        public static Device[][] DeviceArray;
        #endregion

        #region Construtor
        /// <summary>
        /// Constructs the device array in the order given by the DeviceType enumeration. The constructors for each particular device are called
        /// </summary>
        public Devices()
        {
            // The outer array holds one slot per DeviceType name, so each enum value cast to int
            // must be a valid index; a new enum member with no assignment below leaves its slot
            // null, which CloseAllDevices and ClearDeviceArray skip.
            DeviceArray = new Device[Enum.GetNames(typeof(DeviceType)).Length][];           // note the device array is a device[enumsize][] array

            // Each inner array length fixes how many instruments of that type can be held;
            // GetNames counts names, so two enum names sharing one value would leave an extra
            // trailing slot.
            DeviceArray[(int)DeviceType.GenericDevice] = new Device[1] { new Device() };            // so, this is a pointer to an array
            DeviceArray[(int)DeviceType.CurrentController] = new Device[4] { new Device(), new Device(), new Device(), new Device() };// constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.LaserCurrentController] = new Device[4] { new Device(), new Device(), new Device(), new Device() };// constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.TemperatureController] = new Device[4] { new Device(), new Device(), new Device(), new Device() };// constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.TemperatureSensor] = new Device[4] { new Device(), new Device(), new Device(), new Device() };// constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.USBLaser] = new Device[4] { new Device(), new Device(), new Device(), new Device() };// constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.EthernetLaser] = new Device[4] { new Device(), new Device(), new Device(), new Device() };// constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.Autoalignment] = new Device[1] { new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.TEC5000] = new Device[2] { new Device(), new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.TC36PSDriver] = new Device[1] { new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.ThorlabsPowerMeter] = new Device[1] { new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.FieldMaxIIPowerMeter] = new Device[2] { new Device(), new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.Agilent8703] = new Device[2] { new Device(), new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.Agilent8164] = new Device[2] { new Device(), new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.LowVisionUSB2000Spectrometer] = new Device[1] { new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.USB2000Spectrometer] = new Device[2] { new Device(), new Device() };        // constructor here, dynamic allocation
            DeviceArray[(int)DeviceType.VoltageOutput] = new Device[1] { new Device() };        // constructor here, dynamic allocation
        }
        #endregion

        #region Static Method Library
        /// <summary>
        /// Closes all devices currently open if they are not of virtual or instrument type
        /// </summary>
        public static void CloseAllDevices()
        {
            foreach (Device[] dList in DeviceArray)
            {
                // A type whose slot was never assigned stays null, and iterating it would throw.
                if (dList != null)  // its possible that there's no constructed devices yet
                {
                    foreach (Device d in dList)
                    {
                        if (d != null && d.IsOpen)
                        {
                            // Generic devices, both laser types and the USB2000 spectrometer are
                            // left open here even when IsOpen is true, so closing them is up to
                            // the caller.
                            if (d.TypeOfDevice != DeviceType.GenericDevice &&
                                d.TypeOfDevice != DeviceType.EthernetLaser &&
                                d.TypeOfDevice != DeviceType.USBLaser &&
                                d.TypeOfDevice != DeviceType.USB2000Spectrometer)
                                d.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clear away all the current device settings completely, leaving all entries as new Device() objects
        /// </summary>
        public static void ClearDeviceArray()
        {
            foreach (Device[] dList in DeviceArray)
            {
                // Only existing slots are refilled; the inner array length is kept, so
                // ClearDeviceArray never adds or removes slots.
                if (dList == null)  // not every device type has constructed entries
                    continue;
                // Replacing entries with plain Device objects drops any derived type such as
                // FieldMaxIIDevice, so a slot has to be re-created as its own type before it
                // drives hardware again.
                for (int i = 0; i < dList.Length; i++)
                    dList[i] = new Device();
            }
        }
        #endregion
    }
    #endregion

    #region Fieldmax II member device

    /// <summary>
    /// Fieldmax II derived device class
    /// </summary>
    public class FieldMaxIIDevice : Device
    {
        #region Properties
        /// <summary>
        /// Set the device name for this device. This looks up the device name for the underlying FM device in the device list, and gets the equivalent for this API
        /// </summary>
        public string DeviceName
        {
            get
            {
                return deviceName;
            }

            set
            {
                // An unknown serial leaves deviceName at its previous value while disconnecting,
                // so the getter can still report a name for a device that is no longer connected.
                if (DeviceList.ContainsKey(value))
                {
                    deviceName = value;
                    Connected = true;
                    // The stored value is the system index recorded when the probe was detected,
                    // not a position in this library's device array.
                    DeviceInstance = DeviceList[value];
                }
                else
                {
                    DeviceInstance = 0;
                    Connected = false;
                }
            }
        }

        /// <summary>
        /// Provides a system unique dictionary list of all available FM devices, indexed by serial number and holding its system index. Only devices detectable by scan are added here, huh.
        /// </summary>
        public static Dictionary<string, int> DeviceList
        {
            get
            {
                return deviceList;
            }
        }

        /// <summary>
        /// All allowable functions for this device
        /// </summary>
        public static System.Collections.ArrayList FunctionList
        {
            get
            {
                return functionList;
            }
        }
        #endregion

        #region Variables
        /// <summary>
        /// Static, so hardware detection runs once per process; later instances reuse the shared
        /// deviceList and skip the five second wait.
        /// </summary>
        static bool detectionDone = false;
        /// <summary>
        /// Shared by every FieldMaxIIDevice and handed to the base class, so a serial added by the
        /// notify callback is visible to all instances.
        /// </summary>
        static Dictionary<string, int> deviceList = new Dictionary<string, int>();
        static System.Collections.ArrayList functionList = new System.Collections.ArrayList() { "ReadPower", "ReadWavelength" };
        /// <summary>
        /// Static lock, so power reads from all instances are serialised, not just reads on the
        /// same meter.
        /// </summary>
        static readonly object readOnlyObject = new object();   // simple thread safety
        string deviceName = "";     // the device name
        /// <summary>
        /// Power reads poll every 50 ms, so this allows roughly four polls before the last value is
        /// returned anyway.
        /// </summary>
        int meterTimeout = 200; // wait no more than this for any query
        /// <summary>
        /// At 50 ms per poll, detection can block the constructor for up to about 100 polls.
        /// </summary>
        int detectionTimeout = 5000; // wait no more than this before deciding that theres no connection or nothing of that type connected
        static cFM2Listener FieldMax2Listener = null;  // this is the COM listener object for low level FM2 functions
        _IFM2Listener ThisListener = null;          // this is the deeper interface (_) to the COM DLL, not to be confused with the outer interface (IFM2DeviceEvents)
        cFM2ScanUSBForChange ScanUSBForChange = null;
        cFM2ScanForData ScanForData = null;
        _IFM2Device ThisDevice = null;  // a reference to the system level FM2 cFM2Device object, used to query actual devices. Not to be confused with this library's device objects
        static cFM2Notify NotifyMe = null;     // a COM callback object - complicated stuff
        bool receivedMeasurement = false;
        #endregion

        #region FM2Notify
        /// <summary>
        /// Provides a simple COM callback interface to the FM2 DLL
        /// </summary>
        class cFM2Notify : IFM2DeviceEvents, _IFM2DeviceEvents
        {
            #region Callbacks
            /// <summary>
            /// For the data event, a function call with 1 double parameter
            /// </summary>
            /// <param name="data"></param>
            public delegate void DataArrivedEvent(double data);
            #endregion

            #region Events
            public event DataArrivedEvent DataIsHere;
            #endregion

            #region Variables
            private string m_CallbackEvent;
            private string m_CallbackMessage;
            private int m_DeviceIndex;
            private string m_SerialNumber;
            /// <summary>
            /// Only ever written through the setter; nothing shown reads it back.
            /// </summary>
            private int m_ZeroDeviceTimeoutCounter; //this variable will be used to count the number of timeouts. If the count reaches 20 then we know that data communication has stopped between the device and driver.
            #endregion

            #region Data
            public cFM2Devices m_DeviceList = null;     // from the notify data
            public bool aDeviceWasFound = false;
            public int selectedDeviceIndex = 0;
            public _IFM2Device selectedDevice = null;   // set this if a device is found
            #endregion

            #region IFM2DeviceEvents Members
            /// <summary>
            /// Not used in this software
            /// </summary>
            public void DisplayErrorToClient()
            {
            }

            /// <summary>
            /// Called when a notify has arrived relative to what we want
            /// </summary>
            /// <param name="CallbackData"></param>
            public void NotifyData(IFM2DeviceEvents CallbackData)
            {
                // The event names are compared as exact, case-sensitive strings sent by the
                // driver.
                if (CallbackData.CallbackEvent == "ProbeAdded")
                {
                    // The device is looked up by index passed as a string reference, always using
                    // selectedDeviceIndex rather than the index of the probe just added.
                    string indexString = selectedDeviceIndex.ToString();
                    selectedDevice = m_DeviceList.Item(ref indexString);
                    // Dictionary.Add throws on a duplicate key, so a second ProbeAdded for the
                    // same serial number raises inside the COM callback.
                    DeviceList.Add(SerialNumber, DeviceIndex);
                    aDeviceWasFound = true; // dead good
                }
                else if (CallbackData.CallbackEvent == "MeasurementData")
                {
                    // Measurement data before any probe was added is dropped, since selectedDevice
                    // would still be null.
                    if (aDeviceWasFound && null != DataIsHere)
                        DataIsHere(selectedDevice.LastData);
                }
            }

            /// <summary>
            /// Called when a device status change occurs - whether a device is added or removed. Nice, daggum THICK functionality here.
            /// </summary>
            /// <param name="CallbackData"></param>
            /// <param name="DeviceList"></param>
            public void NotifyDeviceStatus(IFM2DeviceEvents CallbackData, cFM2Devices DeviceList)
            {
                // The list is stored for later use by ProbeAdded and Open; ProbeAdded dereferences
                // it, so it must arrive before the first probe event.
                m_DeviceList = DeviceList;
            }

            /// <summary>
            /// Should be called to show zero progress, but is not in this implementation
            /// </summary>
            public void DisplayZeroDeviceProgressToClient()
            {
            }
            #endregion

            #region Properties
            public string CallbackEvent
            {
                get
                {
                    return m_CallbackEvent;
                }
                set
                {
                    m_CallbackEvent = value;
                }
            }

            public string CallbackMessage
            {
                get
                {
                    return m_CallbackMessage;
                }
                set
                {
                    m_CallbackMessage = value;
                }
            }

            public short DeviceIndex
            {
                get
                {
                    // The stored int is narrowed to short, so an index above 32767 would wrap.
                    return (short)m_DeviceIndex;
                }
                set
                {
                    m_DeviceIndex = value;
                }
            }

            public string SerialNumber
            {
                get
                {
                    return m_SerialNumber;
                }
                set
                {
                    m_SerialNumber = value;
                }
            }

            public short ZeroDeviceTimeoutCounter
            {
                set
                {
                    m_ZeroDeviceTimeoutCounter = value;
                }
            }
            #endregion
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Not used in this implementation
        /// </summary>
        public static void GetDevices()
        {
        }
        #endregion

        #region Construtor
        /// <summary>
        /// Only the first instance in a process creates the COM objects and waits for a probe;
        /// later instances share the listener and notify objects it created.
        /// </summary>
        public FieldMaxIIDevice()
        {
            TypeOfDevice = DeviceType.FieldMaxIIPowerMeter;
            base.DeviceList = deviceList;
            if (!detectionDone)
            {
                // Taken before COM creation so the detection timeout also covers the time spent
                // creating the objects.
                DateTime startTime = DateTime.Now;  // while awaiting feedback
                try // note that this process doesnt require a device to be present, so you can call methods to set its published functional interface conditions and properties like calibration factors and so on
                {
                    FieldMax2Listener = new cFM2Listener();
                    ThisListener = (_IFM2Listener)FieldMax2Listener;
                    ScanUSBForChange = new cFM2ScanUSBForChange();
                    ScanForData = new cFM2ScanForData();
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {   // might crash in the following line if a device isnt connected so we need to catch this
                    string msg = ex.Message;    // OK, set a breakpoint here and the debugger should try and connect and then break if it can
                }
                // Null here means construction threw above, so no scan is attempted and the device
                // ends up not connected.
                if (FieldMax2Listener != null)  // i.e. the daggum COM object has been created successfully
                {
                    NotifyMe = new cFM2Notify();    // create a new notification listener
                    // The notify object must be attached before scanning starts, or the ProbeAdded
                    // event would be missed.
                    FieldMax2Listener.DeviceEvents = NotifyMe;  // neat and simple
                    try
                    {
                        ScanUSBForChange.CheckTimer(ref ThisListener);   // this may well raise an exception if hardware isnt connected, stop the scan if we fail
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        string msg = ex.Message;
                        ScanUSBForChange.StopTimer();   // kill the scanning process as there's no hardware anyway. Otherwise it crashes the app!
                        FieldMax2Listener = null;
                        ScanUSBForChange = null;
                        ScanForData = null;
                        // but continue apparently as if nothing's happened
                    }
                    // Polls every 50 ms until a probe reports in or detectionTimeout passes; with
                    // no hardware this blocks the constructor for the full five seconds.
                    while (!NotifyMe.aDeviceWasFound && (DateTime.Now - startTime).TotalMilliseconds < detectionTimeout)
                        System.Threading.Thread.Sleep(50);
                }
                if (NotifyMe != null && NotifyMe.aDeviceWasFound == true)  // dead good
                    Connected = true;
                else
                    Connected = false;

                // Set even when nothing was found, so a meter plugged in later is not detected by
                // new instances in the same process.
                detectionDone = true;   // has to be set to true again if call fires again
                IsOpen = false;
            }
            else    // detection already done, so just do some checks and do nothing more, much quicker
            {
                // On later instances NotifyMe is the shared object created by the first instance,
                // so this branch reports its detection result.
                if (NotifyMe != null)
                {
                    if (NotifyMe.aDeviceWasFound == true)  // dead good
                        Connected = true;
                    else
                        Connected = false;
                }
                else
                    Connected = false;
            }
        }
        #endregion

        #region Interface
        /// <summary>
        /// Open the link. Doesnt mean anything in this context, as everything is handled via the previous constructor call
        /// </summary>
        public override void Open()
        {
            // Both are only set by the detecting constructor and are shared by all instances.
            if (FieldMax2Listener != null && NotifyMe != null)
            {
                ScanForData = new cFM2ScanForData();
                try
                {
                    // Scanning uses the device list captured by NotifyDeviceStatus; a null list at
                    // this point is passed straight to the driver.
                    ScanForData.CheckTimer(ref NotifyMe.m_DeviceList);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    string msg = ex.Message;    // OK, set a breakpoint here and the debugger should try and connect and then break if it can
                    ScanForData.StopTimer();   // kill the scanning process as there's no hardware anyway. Otherwise it crashes the app!
                    FieldMax2Listener = null;
                    ScanForData = null;
                }

                // If no probe was found selectedDevice is null and the device stays closed.
                ThisDevice = NotifyMe.selectedDevice;    // aha, this is the COM object we want
                if (ThisDevice != null)
                    ThisDevice.RestartBatch();
                IsOpen = ThisDevice != null;
            }
            else
                IsOpen = false;
        }


        /// <summary>
        /// Closes the link. Doesnt mean anything in this context
        /// </summary>
        public override void Close()
        {
            IsOpen = false;
        }
        #endregion

        #region GetParam overloads
        /// <summary>
        /// Overloads
        /// </summary>
        /// <param name="function"></param>
        /// <param name="param"></param>
        public override bool GetParam(string function, out int param)
        {
            bool success = false;
            float fParam = float.NaN;
            param = 0;

            LastQuery = System.DateTime.Now;
            switch (function)
            {
                case "ReadPower":
                    success = ReadPower(out fParam);
                    param = (int)fParam;
                    LastReply = System.DateTime.Now;
                    break;

                case "ReadWavelength":
                    success = ReadWavelength(out fParam);
                    param = (int)fParam;
                    LastReply = System.DateTime.Now;
                    break;
            }
            // False for an unknown function name or a failed read, as in the float overload.
            return success;
        }


        /// <summary>
        /// Overloads
        /// </summary>
        /// <param name="function"></param>
        /// <param name="param"></param>
        public override bool GetParam(string function, out float param)
        {
            bool success = false;
            // An unknown function name leaves NaN here and returns false.
            param = float.NaN;

            LastQuery = System.DateTime.Now;
            switch (function)
            {
                case "ReadPower":
                    success = ReadPower(out param);
                    LastReply = System.DateTime.Now;
                    break;

                case "ReadWavelength":
                    success = ReadWavelength(out param);
                    LastReply = System.DateTime.Now;
                    break;
            }

            return success;
        }


        /// <summary>
        /// Overloads
        /// </summary>
        /// <param name="function"></param>
        /// <param name="param"></param>
        public override bool GetParam(string function, out string param)
        {
            bool success = false;
            float fParam = float.NaN;
            // An unknown function name returns an empty string with false.
            param = "";
            LastQuery = System.DateTime.Now;
            switch (function)
            {
                case "ReadPower":
                    success = ReadPower(out fParam);
                    // A failed read is formatted as zero, since ReadPower writes 0 on failure.
                    param = fParam.ToString();
                    LastReply = System.DateTime.Now;
                    break;

                case "ReadWavelength":
                    success = ReadWavelength(out fParam);
                    param = fParam.ToString();
                    LastReply = System.DateTime.Now;
                    break;
            }
            return success;
        }
        #endregion

        #region MEt Actions
        /// <summary>
        /// Read power, but note we cant say which channel applies here - all measurements are made by whatevers connected
        /// </summary>
        /// <returns>measured value from the last timer cycle</returns>
        bool ReadPower(out float power)
        {
            // Holds the shared lock for up to the full timeout, blocking reads on every other
            // FieldMax instance.
            lock (readOnlyObject)
            {
                if (IsOpen && ThisDevice != null)
                {
                    LastQuery = System.DateTime.Now;
                    // Cleared before subscribing so a flag left over from the previous read cannot
                    // end the wait early.
                    receivedMeasurement = false;
                    DateTime startTime = DateTime.Now;  // while awaiting feedback
                    NotifyMe.DataIsHere += new cFM2Notify.DataArrivedEvent(DataArrived);
                    // Waits for one MeasurementData event; on timeout the loop still falls through
                    // and returns the previous value.
                    while (receivedMeasurement == false && (DateTime.Now - startTime).TotalMilliseconds < meterTimeout)
                        System.Threading.Thread.Sleep(50);

                    // A fresh delegate built from the same target and method compares equal, so
                    // this removes the handler added above.
                    NotifyMe.DataIsHere -= new cFM2Notify.DataArrivedEvent(DataArrived);
                    // The driver's last value is returned whether or not new data arrived, so true
                    // means open, not fresh.
                    power = (float)ThisDevice.LastData;
                    return true;
                }
                else
                {
                    // Zero here is a failure value, not a reading; callers must check the return.
                    power = 0;
                    return false;
                }
            }
        }


        /// <summary>
        /// Read position - no dont do this
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        bool ReadPosition(out double x, out double y)
        {
            x = y = 0;
            return true;
        }


        /// <summary>
        /// Read corrected wavelength from FM2 engine
        /// </summary>
        /// <param name="Nm"></param>
        /// <returns></returns>
        bool ReadWavelength(out float Nm)
        {
            Nm = 0;
            // Unlike ReadPower this takes no lock and does not check ThisDevice, which is only
            // null-safe because Open sets it before IsOpen.
            if (IsOpen)
                Nm = (float)ThisDevice.Wavelength;
            else
                return false;

            return true;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// We get data at this millisecond!
        /// </summary>
        /// <param name="lastData"></param>
        void DataArrived(double lastData)
        {
            // Runs on the driver's callback thread while ReadPower polls the flag.
            receivedMeasurement = true;
        }
        #endregion
    }

    #endregion
}
