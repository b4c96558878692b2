using System;
using System.IO.Ports;



namespace CommsLibrary
{
    /// <summary>
    /// The laser link under the name the tunable-laser code uses: the same serial link, with the
    /// transaction, echo, mutex and raw port reached directly.
    /// </summary>
    public class ChameleonPort : GenericConnectionClass
    {
        public ChameleonPort()
            : base()
        {
            TypeOfDevice = DeviceType.CHAMELEON;
        }

        /// <summary>
        /// The laser echoes each command; while true the echo is dropped from the reply. The line
        /// after an ACCESS= command is not echoed, so callers turn this off for it.
        /// </summary>
        public bool expectEcho
        {
            get
            {
                return echoExpected;
            }
            set
            {
                echoExpected = value;
            }
        }

        public SerialPort laserPort
        {
            get
            {
                return LaserPort;
            }
        }

        public new bool Transaction(string command, out string reply)
        {
            return base.Transaction(command, out reply);
        }

        public bool GetMutex()
        {
            return mutex.WaitOne();
        }

        public void ReleaseMutex()
        {
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// One raw line from the port; throws TimeoutException when none arrives in time.
        /// </summary>
        public string ReadLine()
        {
            return port.ReadLine();
        }
    }
}
