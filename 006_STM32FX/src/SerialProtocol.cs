/*
 * Wraps a serial port for a line-based text command protocol with the device. The constructor sets
 * the port up; Connect opens it, creates the mutex that guards every later read and write, and
 * sends PROMPT=0 and ECHO=0 so replies carry no prompt or echo. Transfer is the request/reply
 * path: it clears pending input, sends one command line and polls until a terminated reply arrives
 * or Timeout passes. The access methods build on Transfer, and Disconnect sends PROMPT=1 and
 * ECHO=1 before closing.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace STM32FX
{
    public class SerialProtocol
    {
        /// <summary>
        /// Created only in Connect, so Write, ReadExisting and Transfer need a successful Connect
        /// first.
        /// </summary>
        private Mutex mutex = null;
        
        private SerialPort serialPort = null;
        /// <summary>
        /// Milliseconds that Transfer waits for a complete reply.
        /// </summary>
        private int timeout = 2000;
        private string commPort = null;
        private long frequency = 0;
        /// <summary>
        /// Whole nanoseconds per Stopwatch tick, rounded down by integer division.
        /// </summary>
        private long nanosecPerTick = 0;

        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }
        
        public long NanosecPerTick
        {
            get { return nanosecPerTick; }
            set { nanosecPerTick = value; }
        }

        public string CommPort
        {
            get { return commPort; }
            set { commPort = value; }
        }

        /// <summary>
        /// Accepts any name containing "COM" and throws ArgumentException otherwise; the port is
        /// set to no parity, no handshake and one stop bit.
        /// </summary>
        public SerialProtocol(string input, int baudRate)
        {
            serialPort = new SerialPort();
            if (input.Contains("COM")) 
                serialPort.PortName = input;
            else
                throw new ArgumentException("Parameter not a COM port", "input");
            serialPort.BaudRate = baudRate;
            serialPort.Parity = Parity.None;
            serialPort.Handshake = Handshake.None;
            serialPort.StopBits = StopBits.One;
            serialPort.Encoding = Encoding.Default;

            CommPort = serialPort.PortName;
            frequency = Stopwatch.Frequency;
            // For example, a Stopwatch frequency of 10,000,000 ticks per second gives
            // 1,000,000,000 / 10,000,000 = 100 ns per tick.
            NanosecPerTick = (1000L * 1000L * 1000L) / frequency;
        }

        public bool Connect()
        {
            try
            {
                serialPort.Open();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            if (serialPort.IsOpen)
            {
                mutex = new Mutex();
                // The 100 ms pauses let the device act on each setting, and the ReadExisting
                // afterwards throws away whatever it sent back, so the next Transfer starts with
                // an empty buffer.
                WriteLine("PROMPT=0");
                Thread.Sleep(100);
                WriteLine("ECHO=0");
                Thread.Sleep(100);
                ReadExisting();
                return true;
            }
            else
                return false;
        }

        public bool Disconnect()
        {
            if (serialPort.IsOpen)
            {
                try
                {
                    WriteLine("PROMPT=1");
                    Thread.Sleep(100);
                    WriteLine("ECHO=1");
                    Thread.Sleep(100);
                    // Reads the port directly, not through the mutex, to drop the device's answers
                    // to PROMPT=1 and ECHO=1.
                    serialPort.ReadExisting();
                    serialPort.Close();
                    serialPort.Dispose();
                }
                catch (Exception)
                {
                    throw;
                }
            }
            return !serialPort.IsOpen;
        }

        public void ForceDisconnect()
        {
            try
            {
                serialPort.Close();
                serialPort.Dispose();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool IsOpen()
        {
            return serialPort.IsOpen;
        }

        public void Write(string str)
        {
            mutex.WaitOne();
            try
            {
                serialPort.Write(str);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public void WriteLine(string str)
        {
            try
            {
                // Appends CR LF, the line terminator the device commands use here.
                Write(str + "\r\n");
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string ReadExisting()
        {
            string lastReceived = string.Empty;
            mutex.WaitOne();
            try
            {
                lastReceived = serialPort.ReadExisting();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
            return lastReceived;
        }

        public bool UserAccess()
        {
            string reply = string.Empty;
            long opTime = 0;
            try
            {
                return Transfer("ACCESS=0",out reply, out opTime);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool ServiceAccess()
        {
            string reply = string.Empty;
            long opTime = 0;
            try
            {
                Transfer("ACCESS=SERVICE", out reply, out opTime);
                // Sends the access request first, and only the result of the second line is
                // returned.
                return Transfer("SERVICE_PASSWORD_PLACEHOLDER", out reply, out opTime);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool GodAccess()
        {
            string reply = string.Empty;
            long opTime = 0;
            try
            {
                Transfer("ACCESS=GOD", out reply, out opTime);
                return Transfer("GOD_PASSWORD_PLACEHOLDER", out reply, out opTime);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool Transfer(string command, out string reply, out long opTime)
        {
            Stopwatch stopwatch = new Stopwatch();

            stopwatch.Start();

            // Clears stale input so the reply collected below belongs only to this command.
            ReadExisting();
            try
            {
                WriteLine(command);
            }
            catch (Exception)
            {
                throw;
            }
            string lastReceived = string.Empty;
            do
            {
                try
                {
                    lastReceived += ReadExisting();
                }
                catch (Exception)
                {
                    throw;
                }
                // The timeout is checked only after each poll; on expiry the reply is empty and
                // opTime is still set.
                if (stopwatch.ElapsedMilliseconds > Timeout)
                {
                    // Ticks times nanoseconds per tick, divided by 1000, gives microseconds: 2,500
                    // ticks at 100 ns is 250 µs.
                    opTime = (stopwatch.ElapsedTicks * NanosecPerTick) / 1000;
                    reply = string.Empty;
                    return false;
                }
            } while (lastReceived.EndsWith((char)0x03 + "\r\n") == false);

            int start = lastReceived.StartsWith("\t") ? 1 : 0;
            // Drops a leading tab and the three-character terminator: "\tOK" plus 0x03 plus CR LF
            // has length 6, so start 1, end 3, and Substring(1, 2) gives "OK".
            int end = lastReceived.EndsWith((char)0x03 + "\r\n") ? lastReceived.Length - 3 : lastReceived.Length;
            lastReceived = lastReceived.Substring(start, end - start);
            opTime = (stopwatch.ElapsedTicks * NanosecPerTick) / 1000;
            reply = lastReceived;

            return true;
        }
    }
}
