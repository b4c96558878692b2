// Stand-in for the laser device: it answers on a serial port the way the laser links in
// CommsLibrary expect a laser to, so they can be run without the instrument attached.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace LaserSimulator
{
    /// <summary>
    /// Reads '\r'-ended lines from its port. Each line is echoed (except the one after an ACCESS=
    /// command), then handled: "KEY=value" stores the value, "?KEY" answers the stored value (a
    /// key never stored gets no answer), an empty line does nothing. Every answer ends with the
    /// prompt. Lines sent are ended by "\r\n".
    /// </summary>
    public class SimulatedLaser : IDisposable
    {
        private readonly SerialPort port;
        private readonly string prompt;
        private readonly Dictionary<string, string> table;
        private readonly object tableLock = new object();
        private Thread reader;
        private volatile bool running;

        public SimulatedLaser(string portPath, string prompt, IDictionary<string, string> startTable)
        {
            this.prompt = prompt;
            table = new Dictionary<string, string>(startTable);
            port = new SerialPort(portPath);
            port.ReadTimeout = 100;
            port.WriteTimeout = 1000;
        }

        public void Start()
        {
            port.Open();
            running = true;
            reader = new Thread(Run);
            reader.IsBackground = true;
            reader.Start();
        }

        private void Run()
        {
            StringBuilder line = new StringBuilder();
            bool echo = true;

            while (running)
            {
                int ch;
                try
                {
                    ch = port.ReadChar();
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is OperationCanceledException)
                {
                    return;
                }

                if (ch == '\n')
                {
                    continue;
                }
                if (ch != '\r')
                {
                    line.Append((char)ch);
                    continue;
                }

                string command = line.ToString().Trim();
                line.Clear();

                StringBuilder answer = new StringBuilder();
                if (echo)
                {
                    answer.Append(command).Append("\r\n");
                }
                echo = !command.ToUpperInvariant().StartsWith("ACCESS=");

                string value = Handle(command);
                if (value != null)
                {
                    answer.Append(value).Append("\r\n");
                }
                answer.Append(prompt).Append(' ');

                try
                {
                    port.Write(answer.ToString());
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the answer line for a query, or null when the command has none.
        /// </summary>
        private string Handle(string command)
        {
            lock (tableLock)
            {
                if (command.StartsWith("?"))
                {
                    string value;
                    return table.TryGetValue(command.Substring(1), out value) ? value : null;
                }

                int equals = command.IndexOf('=');
                if (equals > 0)
                {
                    table[command.Substring(0, equals)] = command.Substring(equals + 1);
                }
                return null;
            }
        }

        public void Dispose()
        {
            running = false;
            if (reader != null)
            {
                reader.Join(2000);
            }
            try
            {
                port.Close();
            }
            catch (IOException)
            {
            }
        }
    }
}
