/*
 * Drives the AOM's RF driver over its own serial port, writing each command as one '\r'-terminated
 * line and reading no reply. Open must run before SendCommand: it builds the port from PortName,
 * and its outcome sets both Connected and IsOpen, which SendCommand checks first.
 */
using System;
using System.IO;
using System.IO.Ports;



namespace CommsLibrary
{
    /// <summary>
    /// The AOM's RF driver on its own serial port. Commands are single lines ending in '\r', such
    /// as L1F&lt;MHz&gt;D&lt;power&gt; for frequency and drive, O0/O1 for output off/on, and
    /// I0/I1 to choose the driver's input.
    /// </summary>
    public class AOMDevice : Device
    {
        private string portname = "";
        public string PortName
        {
            get
            {
                return portname;
            }
            set
            {
                portname = value;
            }
        }

        private SerialPort port;

        public AOMDevice()
            : base()
        {
            TypeOfDevice = DeviceType.AOMDevice;
            DeviceInstance = 0;
        }

        public override void Open()
        {
            try
            {
                // PortName is read only here, so a new name takes effect on the next Open.
                port = new SerialPort(portname);
                port.NewLine = "\r";
                // A write blocked past 2000 ms throws TimeoutException, which SendCommand returns
                // as false.
                port.WriteTimeout = 2000;
                port.Open();
                Connected = IsOpen = true;
            }
            catch (IOException)
            {
                // Each open failure leaves the device marked closed instead of throwing to the
                // caller.
                Connected = IsOpen = false;
            }
            catch (UnauthorizedAccessException)
            {
                Connected = IsOpen = false;
            }
            catch (ArgumentException)
            {
                Connected = IsOpen = false;
            }
            catch (InvalidOperationException)
            {
                Connected = IsOpen = false;
            }
        }

        public override void Close()
        {
            if (port != null)
            {
                port.Close();
            }
            Connected = IsOpen = false;
        }

        public override bool SendCommand(string command)
        {
            if (!IsOpen)
            {
                return false;
            }

            try
            {
                // Stamped before the write, so it changes even when the write fails.
                LastQuery = DateTime.Now;
                port.WriteLine(command);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }
    }
}
