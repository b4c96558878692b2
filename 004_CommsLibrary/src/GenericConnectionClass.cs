using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;



namespace CommsLibrary
{
    /// <summary>
    /// The laser link over its USB port, which shows as a serial port. Each command is one line
    /// ending in '\r'; the laser echoes the line, sends its answer and ends with its prompt.
    /// </summary>
    public class GenericConnectionClass : Device, ISerial, IDevice
    {
        public delegate void ConnectionEventSignature(object sender, ConnectionEventArgs e);

        /// <summary>
        /// Raised with State true when Open reaches the laser, and with false on Close or when a
        /// transaction fails on I/O.
        /// </summary>
        public event ConnectionEventSignature ConnectionEvent;

        public class ConnectionEventArgs : EventArgs
        {
            private bool state;
            public bool State
            {
                get
                {
                    return state;
                }
            }

            public ConnectionEventArgs(bool _state)
            {
                state = _state;
            }
        }

        /// <summary>
        /// One line of an image reply: the value and, for a settable line, its range "[min;max]".
        /// </summary>
        public class ParamLineSplit
        {
            public string ActualValue = "";
            public string Range = "";
        }

        private string promptText = "";
        public string PromptText
        {
            get
            {
                return promptText;
            }
        }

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

        /// <summary>
        /// A new rate applies to an open port at once (the loader switches rate mid-session), and
        /// the rate read is the open port's own.
        /// </summary>
        private int baudrate = 19200;
        public int BaudRate
        {
            get
            {
                if (port != null && port.IsOpen)
                {
                    return port.BaudRate;
                }
                return baudrate;
            }
            set
            {
                baudrate = value;
                if (port != null && port.IsOpen)
                {
                    port.BaudRate = value;
                }
            }
        }

        /// <summary>
        /// The framing is fixed at 8N1, and the setters ignore what they are given; they exist only
        /// to satisfy the serial interface.
        /// </summary>
        public Parity Parity { get { return Parity.None; } set { } }
        public StopBits StopBits { get { return StopBits.One; } set { } }
        public int DataBits { get { return 8; } set { } }

        private int delayBetweenBytes;
        public int DelayBetweenBytes { get { return delayBetweenBytes; } }

        protected SerialPort port;
        public SerialPort LaserPort
        {
            get
            {
                return port;
            }
        }

        private int replyTimeout = 2000;

        /// <summary>
        /// When true, a leading copy of the command is dropped from each reply.
        /// </summary>
        protected bool echoExpected = true;

        /// <summary>
        /// Held by every transaction. Mutex ownership belongs to a thread, so Open can run a
        /// transaction while already holding it.
        /// </summary>
        protected Mutex mutex = new Mutex();

        private Timer heartbeat;
        private int heartbeatInterval = 1000;
        private readonly object heartbeatLock = new object();

        /// <summary>
        /// While true, an empty line is sent every heartbeatInterval ms; a link lost on I/O then
        /// raises ConnectionEvent(false).
        /// </summary>
        public bool UseHeartbeat
        {
            set
            {
                lock (heartbeatLock)
                {
                    if (value && heartbeat == null)
                    {
                        heartbeat = new Timer(HeartbeatTick, null, heartbeatInterval, Timeout.Infinite);
                    }
                    else if (!value && heartbeat != null)
                    {
                        heartbeat.Dispose();
                        heartbeat = null;
                    }
                }
            }
        }

        public GenericConnectionClass()
            : base()
        {
            TypeOfDevice = DeviceType.USBLaser;
            DeviceInstance = 0;
        }

        /// <summary>
        /// Opens the port and sends an empty line; the link counts as open only when the laser
        /// answers with a prompt, which is kept up to and including the first '>'.
        /// </summary>
        public override void Open()
        {
            bool opened = false;

            if (mutex.WaitOne())
            {
                try
                {
                    ClosePort();
                    port = new SerialPort(portname, baudrate, Parity.None, 8, StopBits.One);
                    port.NewLine = "\r";
                    port.ReadTimeout = replyTimeout;
                    port.WriteTimeout = replyTimeout;
                    port.Open();
                    Connected = IsOpen = true;
                }
                catch (IOException)
                {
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

                if (Connected)
                {
                    // The prompt is not known yet, so the read below stops at the first '>'; the
                    // prompt is the last line before it.
                    promptText = "";
                    string raw;
                    if (Exchange("", out raw, false))
                    {
                        promptText = raw.Substring(raw.LastIndexOfAny(new char[] { '\r', '\n' }) + 1).Trim() + ">";
                        opened = true;
                    }
                    else
                    {
                        ClosePort();
                    }
                }
                mutex.ReleaseMutex();
            }

            if (opened)
            {
                RaiseConnectionEvent(true);
            }
        }

        public override void Close()
        {
            bool wasOpen = false;

            if (mutex.WaitOne())
            {
                wasOpen = IsOpen;
                ClosePort();
                mutex.ReleaseMutex();
            }

            if (wasOpen)
            {
                RaiseConnectionEvent(false);
            }
        }

        private void ClosePort()
        {
            if (port != null)
            {
                try
                {
                    if (port.IsOpen)
                    {
                        baudrate = port.BaudRate;
                    }
                    port.Close();
                }
                catch (IOException)
                {
                }
            }
            Connected = IsOpen = false;
        }

        private void RaiseConnectionEvent(bool state)
        {
            ConnectionEventSignature handler = ConnectionEvent;
            if (handler != null)
            {
                handler(this, new ConnectionEventArgs(state));
            }
        }

        private void HeartbeatTick(object state)
        {
            if (Connected)
            {
                string reply;
                Transaction("", out reply);
            }

            lock (heartbeatLock)
            {
                if (heartbeat != null)
                {
                    heartbeat.Change(heartbeatInterval, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// One line out, the reply back without the echo (when expected), the prompt and the
        /// surrounding line breaks. A timeout fails the transaction only; an I/O failure closes
        /// the link.
        /// </summary>
        protected bool Transaction(string command, out string reply)
        {
            return Exchange(command, out reply, echoExpected);
        }

        private bool Exchange(string command, out string reply, bool dropEcho)
        {
            bool retval = false;
            bool lost = false;

            reply = "";
            if (!Connected)
            {
                return false;
            }

            if (mutex.WaitOne())
            {
                try
                {
                    command = command.TrimEnd(new char[] { '\r', '\n' });
                    port.DiscardInBuffer();
                    LastQuery = DateTime.Now;
                    port.Write(command + "\r");

                    reply = ReadToPrompt();
                    LastReply = DateTime.Now;

                    // Whitespace left after the previous prompt is dropped before the echo test.
                    reply = reply.TrimStart();
                    if (dropEcho && command != "" && reply.StartsWith(command, StringComparison.Ordinal))
                    {
                        string rest = reply.Substring(command.Length);
                        if (rest == "" || rest[0] == '\r' || rest[0] == '\n')
                        {
                            reply = rest;
                        }
                    }
                    reply = reply.Trim();
                    retval = true;
                }
                catch (TimeoutException)
                {
                    reply = "";
                }
                catch (IOException)
                {
                    reply = "";
                    lost = true;
                }
                catch (InvalidOperationException)
                {
                    reply = "";
                    lost = true;
                }
                catch (UnauthorizedAccessException)
                {
                    reply = "";
                    lost = true;
                }
                mutex.ReleaseMutex();
            }

            if (lost)
            {
                Close();
            }

            return retval;
        }

        /// <summary>
        /// Reads until the prompt (or, before it is known, the first '>'), which is not returned.
        /// The timeout counts from the last character received, so long replies can complete.
        /// </summary>
        private string ReadToPrompt()
        {
            string marker = promptText != "" ? promptText : ">";
            StringBuilder text = new StringBuilder();

            while (true)
            {
                text.Append((char)port.ReadChar());
                if (text.Length >= marker.Length && text.ToString(text.Length - marker.Length, marker.Length) == marker)
                {
                    text.Length -= marker.Length;
                    return text.ToString();
                }
            }
        }

        public override bool SendCommand(string command)
        {
            string reply;
            return Transaction(command, out reply);
        }

        public string GetString(string query)
        {
            string reply;
            Transaction(query, out reply);
            return reply;
        }

        public int GetInt(string query)
        {
            int value;
            GetParam(query, out value);
            return value;
        }

        public float GetFloat(string query)
        {
            float value;
            GetParam(query, out value);
            return value;
        }

        #region Accessors

        public override bool GetParam(string query, out string param)
        {
            // An empty reply counts as failure even when the transaction itself succeeded.
            return Transaction(query, out param) && param != "";
        }

        public override bool GetParam(string query, out int param)
        {
            string value;
            param = 0;
            return GetParam(query, out value) && Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out param);
        }

        public override bool GetParam(string query, out float param)
        {
            string value;
            param = 0;
            return GetParam(query, out value) && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out param);
        }

        /// <summary>
        /// Splits an image reply, one entry a line. A line is "NAME=value", optionally followed by
        /// a range "[min;max]"; a NAME starting with '?' is read-only and keyed as is, any other is
        /// keyed "NAME=". Lines without '=' are skipped.
        /// </summary>
        public bool GetParam(string query, out Dictionary<string, ParamLineSplit> param)
        {
            string reply;
            param = new Dictionary<string, ParamLineSplit>();

            if (!GetParam(query, out reply))
            {
                return false;
            }

            foreach (string line in reply.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    continue;
                }

                string name = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1);
                string range = "";

                int bracket = value.LastIndexOf('[');
                if (bracket >= 0 && value.TrimEnd().EndsWith("]"))
                {
                    range = value.Substring(bracket).Trim();
                    value = value.Substring(0, bracket);
                }

                ParamLineSplit entry = new ParamLineSplit();
                entry.ActualValue = value.Trim();
                entry.Range = range;
                param[name.StartsWith("?") ? name : name + "="] = entry;
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Moves the unit into its loader (BOOT=LOADER, then EX=1 for extended mode) or back out
        /// (EXIT); true when the BTL> prompt then shows, or no longer shows.
        /// </summary>
        public bool SwitchBootLoader(bool enter)
        {
            if (enter)
            {
                return SwitchLoader(new string[] { "BOOT=LOADER", "EX=1" }, true);
            }
            return SwitchLoader(new string[] { "EXIT" }, false);
        }

        /// <summary>
        /// The same for the pump behind the OPO, through its SEED: passthrough; leaving also turns
        /// the passthrough's direct mode off (SEED:DIRECT=0).
        /// </summary>
        public bool SwitchSeedBootLoader(bool enter)
        {
            if (enter)
            {
                return SwitchLoader(new string[] { "SEED:BOOT=LOADER", "SEED:EX=1" }, true);
            }
            return SwitchLoader(new string[] { "EXIT", "SEED:DIRECT=0" }, false);
        }

        /// <summary>
        /// Writes the lines, then an empty line, and reads until a prompt shows or the reply
        /// timeout passes; the prompt seen becomes PromptText.
        /// </summary>
        private bool SwitchLoader(string[] lines, bool enter)
        {
            bool inLoader = false;
            bool gotPrompt = false;
            bool lost = false;

            if (!Connected)
            {
                return false;
            }

            if (mutex.WaitOne())
            {
                StringBuilder text = new StringBuilder();
                try
                {
                    port.DiscardInBuffer();
                    foreach (string line in lines)
                    {
                        port.Write(line + "\r");
                        Thread.Sleep(500);
                    }
                    port.DiscardInBuffer();
                    port.Write("\r");

                    DateTime start = DateTime.Now;
                    while ((DateTime.Now - start).TotalMilliseconds < replyTimeout)
                    {
                        text.Append((char)port.ReadChar());
                        if (text.ToString().IndexOf('>') >= 0)
                        {
                            gotPrompt = true;
                            break;
                        }
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                    lost = true;
                }
                catch (InvalidOperationException)
                {
                    lost = true;
                }
                catch (UnauthorizedAccessException)
                {
                    lost = true;
                }

                if (gotPrompt)
                {
                    string raw = text.ToString();
                    raw = raw.Remove(raw.IndexOf('>') + 1);
                    promptText = raw.Substring(raw.LastIndexOfAny(new char[] { '\r', '\n' }) + 1).Trim();
                    inLoader = promptText.ToUpper().Contains("BTL>");
                }
                mutex.ReleaseMutex();
            }

            if (lost)
            {
                Close();
            }

            return enter ? inLoader : (gotPrompt && !inLoader);
        }
    }
}
