/*
 * Holds the shared device vocabulary for the library: the DeviceType and NX/Fidelity model enums,
 * two internal event delegates with empty argument classes, and the IDevice and ISerial contracts.
 * The device classes in this library derive from Device, tag themselves with a DeviceType, and
 * answer named queries through the three GetParam overloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;


namespace CommsLibrary
{
    public enum DeviceType
    {
        Laser,
        EthernetLaser,
        USBLaser,
        Simulator,
        ThorLabsPM100USB,
        ThorLabsBP209USB,
        LabMaxPowerMeter,
        LabMasterPowerMeter,
        FieldMasterPowerMeter,
        PowerMaxPowerMeter,
        FieldMaxIIPowerMeter,
        USB2000Spectrometer,
        WaveScanSpectrometer,
        OPO,
        APEHarmonics,
        ThorBeamProfiler,
        SpiricomCamera,
        PicoScope,
        PicoTC08Device,
        PSP2010PSU,
        BlinkStick,
        AOMDevice,
        GenericDevice,
        CurrentController,
        LaserCurrentController,
        TemperatureController,
        TemperatureSensor,
        Autoalignment,
        TEC5000,
        TC36PSDriver,
        ThorlabsPowerMeter,
        Agilent8703,
        Agilent8164,
        LowVisionUSB2000Spectrometer,
        VoltageOutput,
        CHAMELEON,
        /// <summary>
        /// Undefined is fixed at 255, while every other member is numbered from 0 in declaration
        /// order, so Laser is 0 and CHAMELEON is 35; inserting a member shifts every later value.
        /// </summary>
        Undefined = 255,
    };

    public enum NXDevices
    {
        Unknown,
        Generic,
        FidelityHP,
        Fidelity2,
        Grouse,
        DiscoveryClassic,
        DiscoveryNG,
        Elements
    };

    public enum FidelityDevices
    {
        FidelityHP,
        Fidelity2
    }

    /// <summary>
    /// The event argument classes carry no data, so handlers learn only that an event fired and who
    /// raised it.
    /// </summary>
    internal delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
    internal delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    internal class DataRecievedEventArgs : EventArgs { }
    internal class DataSendEventArgs : EventArgs { }

    public interface IDevice
    {
        DeviceType TypeOfDevice { get; set; }
        int DeviceInstance { get; set; }
        string DeviceName { get; set; }
        bool Connected { get; set; }
        bool IsOpen { get; set; }
        System.DateTime LastReply { get; set; }
        System.DateTime LastQuery { get; set; }
        void GetDevices();
        Dictionary<string, int> DeviceList { get; set; }
        ArrayList FunctionList { get; }
        void Open();
        void Close();

        /// <summary>
        /// Each overload returns whether the query succeeded and gives the value through the out
        /// parameter; the implementations shown return false for a function name they do not
        /// recognise.
        /// </summary>
        bool GetParam(string function, out string param);
        bool GetParam(string function, out int param);
        bool GetParam(string query, out float param);
        bool SendCommand(string command);
    }

    /// <summary>
    /// Adds serial-port settings to IDevice using the System.IO.Ports Parity and StopBits types;
    /// PromptText and DelayBetweenBytes are read-only.
    /// </summary>
    public interface ISerial : IDevice
    { 
        string PromptText { get; }

        string PortName { get; set; }
        int BaudRate { get; set; }
        Parity Parity { get; set; }
        StopBits StopBits { get; set; }
        int DataBits { get; set; }
        int DelayBetweenBytes { get; }
    }
}
