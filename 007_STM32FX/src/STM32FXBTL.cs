using System;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace STM32FX
{
    /// <summary>
    /// Decodes an Intel Hex file
    /// </summary>
    public class HEXFileDecoder
    {
        // Record Types
        private const int RT_DATA = 0x00;          // Data Record
        private const int RT_EOF = 0x01;           // End of File Record
        private const int RT_ESA = 0x02;           // Extended Segment Address Record
        private const int RT_SSA = 0x03;           // Start Segment Address Record
        private const int RT_ELA = 0x04;           // Extended Linear Address Record
        private const int RT_SLA = 0x05;           // Start Linear Address Record

        // Data storage
        private byte[] EIP_ADDR = new byte[4];     // 32 bit Extended Instruction Pointer Address

        private long hexCnt = 0;                    // How many HEX records have been decoded
        public long HexCnt { get { return hexCnt; } set { hexCnt = value; } }

        /// <summary>
        /// Decodes a Intel HEX file
        /// </summary>
        /// <param name="filePath">HEX file to decode</param>
        /// <returns>Success</returns>
        public bool ParseHEXFile(string filePath)
        {
            // Open a HEX file with stream I/O
            StreamReader fileStream = null;

            try
            {
                fileStream = new StreamReader(filePath);
            }
            catch (Exception e)
            {
                throw;
            }

            // Parse HEX file
            byte[] eipData = new byte[0xFF];
            byte[] rAddress = new byte[2];
            int rType = 0x00;
            string sRecord = String.Empty;
            do
            {   // Loop till end of file
                // Get next HEX record
                try
                {
                    sRecord = fileStream.ReadLine();
                    // Running out of lines before an End of File record ends the loop and leads to
                    // the false result below.
                    if (sRecord == null) break;

                    if (!ParseHEXRecord(sRecord, out rAddress, out rType, out eipData)) return false;
                }
                catch (Exception e)
                {
                    throw;
                }

                // This counts every record that passed its checksum, including the End of File
                // record.
                HexCnt++;

                switch (rType)
                {   // Copy last extended instruction pointer data

                    // Start Linear Address Record
                    case RT_SLA:
                        // A Start Linear Address record normally carries 4 data bytes. The copy
                        // length is the record's data length, so it must fit the 4-byte EIP_ADDR
                        // buffer.
                        Buffer.BlockCopy(eipData, 0x00, EIP_ADDR, 0, eipData.Length);
                        break;

                    // End of File Record
                    case RT_EOF:
                        // Parsing stops at the first End of File record, and any lines after it
                        // are never read.
                        return true;
                }

                // If no more lines/HEX records, stop
            } while (sRecord != null);

            // This is reached only when the file ended without an End of File record.
            return false;
        }

        /// <summary>
        /// Parses a HEX record from Intel HEX file format (http://en.wikipedia.org/wiki/Intel_HEX)
        /// :NNAAAARR(DD)CC
        /// NN is the byte count of the DD or data bytes in the record.
        /// AAAA is the address field, representing the starting byte address(Big Endian) of the data record.
        /// RR is the record type of the data record.
        /// (DD) is the actual data in the record, byte encoded.
        /// CC is the 2s complement (8-bit) of the sum of all the bytes in the record excepting the first character (:)
        /// and the CC byte itself.
        /// 
        /// Result is validated vs. checksum byte at end of record.
        /// </summary>
        /// <param name="sRecord">1 line of a HEX file</param>
        /// <param name="address">16-bit adddress (Big Endian)</param>
        /// <param name="recordType">Type of record</param>
        /// <param name="data">Data from record</param>
        /// <returns>True if parsed successfully</returns>
        public bool ParseHEXRecord(string sRecord, out byte[] address, out int recordType, out byte[] data)
        {
            int byteCnt = 0;
            int calcCheckSum = 0;
            int sRecCheckSum = 0;
            address = null;
            recordType = RT_DATA;
            data = null;

            // Check line starts with a ':', as in HEX format
            if (sRecord[0] != ':') return false;

            // Parse HEX line
            try
            {   // parse HEX data from binary byte array

                // Convert Hex
                data = StringToByteArray(sRecord.Substring(1, sRecord.Length - 3));

                // Calculate the checksum
                foreach (int d in data) calcCheckSum += d;
                // The record checksum is the two's complement of the byte sum, kept to 8 bits. For
                // example, a sum of 0x1F4 gives (~0x1F4 + 1) & 0xFF = 0x0C, because 0xF4 + 0x0C
                // wraps to 0x00.
                calcCheckSum = (~calcCheckSum + 1) & 0xFF;
                // The buffer is zeroed before it is replaced by the data field. Its only use so
                // far was the checksum sum.
                Array.Clear(data, 0, data.Length);

                // Parse record
                byteCnt = Convert.ToInt32(sRecord.Substring(1, 2), 16);
                address = StringToByteArray(sRecord.Substring(3, 4));
                recordType = Convert.ToInt32(sRecord.Substring(7, 2), 16);
                // The data field length comes from the record's own count byte. The text between
                // the type field and the checksum must hold exactly byteCnt * 2 characters.
                data = StringToByteArray(sRecord.Substring(9, byteCnt * 2));
                // The stored checksum is always the last two characters of the line, whatever the
                // count byte says.
                sRecCheckSum = Convert.ToInt32(sRecord.Substring(sRecord.Length - 2, 2), 16);
            }
            catch (Exception e)
            {
                throw;
            }

            // Compare the checksums
            if (sRecCheckSum == calcCheckSum) return true;
            
            return false;
        }

        /// <summary>
        /// Convert a Hex string to a binary byte array
        /// </summary>
        /// <param name="hex">the hex string</param>
        /// <returns>The binary byte array</returns>
        public static byte[] StringToByteArray(String hex)
        {
            byte[] arr;

            try
            {
                // Each pair of hex characters becomes one byte. Only even indices start a pair, so
                // "0A1B" gives { 0x0A, 0x1B }.
                arr = Enumerable.Range(0, hex.Length)
                              .Where(x => x % 2 == 0)
                              .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                              .ToArray();
            }
            catch (Exception e)
            {
                throw;
            }

            return arr;
        }
    }
    /// <summary>
    /// Functions for performing Boot and Flash operations on an StM32F microcontroller.
    /// </summary>
    public class STM32FXBTL
    {
        private const int     BTL_BAUD_RATE        = 115200;          // Serial Port baud rate
        private const int     BTL_BOOT_GRACE_PERIOD = 1000;           // ms to wait before trying to send commands
        private const int     BTL_FLASH_ERASE_PERIOD = 20000;         // ms to wait for erase memory operation

        /// <summary>
        /// This is the time the application needs after leaving the bootloader before its port will
        /// answer.
        /// </summary>
        private const int     APP_BOOT_GRACE_PERIOD = 10000;          // ms to wait before APP port sends boot confirmation

        private static readonly string BTL_WRITE_CMD = "BTL:W=";      // Write HEX BTL command (prefix)
        private static readonly string BTL_LOCK_CMD = "BTL:LOCK=1";   // Lock BTL command
        private static readonly string BTL_UNLOCK_CMD = "BTL:LOCK=0"; // Unlock BTL command
        private static readonly string BTL_DELETE_APP_CMD = "BTL:DELAPP=1"; // Delete APP command

        private static long hexCnt = 0;
        public static long HexCnt { get { return hexCnt; } set { hexCnt = value; } }

        /// <summary>
        /// Set STM32Fx mcu to boot from bootloader mode.
        /// 
        /// To set MCU BOOT mode open the serial port of the APPLICATION PORT (UART2).
        /// Send the following data "SYS:BOOT=1" to enter BOOT mode.
        /// Because the MCU is nolonger in Application mode, the serial port is closed immedaitely.
        /// </summary>
        /// <param name="appPort">Name of serial port used for APPLICATION (UART2)</param>
        /// <param name="baudRate">Baud Rate that serial port APPLICATION (UART2) is set to</param>
        /// <returns> true if BOOT mode was entered correctly</returns>
        public static bool Enter(string appPort, int baudRate)
        {
            SerialProtocol serial = new SerialProtocol(appPort, baudRate);           // Open serial applicaiton serial port
            string sReceived = String.Empty;
            UInt32 cnt = 0;

            // If APP port is different baud rate, first send boot command at an application baud rate
            if (!(BTL_BAUD_RATE == baudRate))
            {
                try
                {
                    if (!serial.Connect()) return false;
                    serial.WriteLine("SYS:BOOT=1");
                    serial.Disconnect();
                }
                catch (Exception e)
                {
                    throw;
                }
            }

            // Now attempt first with MCU default boot rate
            serial = new SerialProtocol(appPort, BTL_BAUD_RATE);
            try
            {
                if (!serial.Connect()) return false;
                serial.WriteLine("SYS:BOOT=1");
                serial.Disconnect();
            }
            catch (Exception e)
            {
                throw;
            }

            // MCU may take 1s to enter bootloader code
            Thread.Sleep(BTL_BOOT_GRACE_PERIOD);

            // Retry 10 times until common port opens
            bool connected = false;
            cnt = 0;
            do
            {
                try
                {
                    serial = new SerialProtocol(appPort, BTL_BAUD_RATE);
                    connected = serial.Connect();
                }
                catch (Exception e)
                {
                }
                Thread.Sleep(100);
            } while (!connected && cnt++ < 10);
            if (cnt >= 10) return false;

            // Set MCU to non-prompt mode
            try
            {
                // The prompt is turned on first so the "BTL>" prompt can show that the bootloader
                // is answering.
                serial.WriteLine("PROMPT=1");
                Thread.Sleep(100);
                cnt = 0;
                do
                {
                    serial.WriteLine("bbb");
                    Thread.Sleep(100);
                    sReceived = serial.ReadExisting(); 
                } while(!sReceived.Contains("BTL>") && cnt++ < 20);
                if (cnt >= 20) return false;

                // With prompt and echo off, later replies hold only the command result, which the
                // write loop compares against ".".
                serial.WriteLine("PROMPT=0");
                Thread.Sleep(100);
                serial.WriteLine("ECHO=0");
                Thread.Sleep(100);
                serial.Disconnect();
            }
            catch (Exception e)
            {
                throw;
            }

            return true;
        }

        /// <summary>
        /// Get the MCU out of BOOT mode and back into Application mode.
        /// 
        /// A serial port is opened on the UART that connects to the btl.
        /// The command "SYS:BOOT=1" is sent to the MCU.
        /// </summary>
        /// <param name="btlPort">Name of serial port used for BOOTLOADER (UART1)</param>
        /// <returns></returns>
        public static bool Exit(string btlPort, string appPort, int baudRate)
        {
            SerialProtocol serial = null;                       // BTL port serial port
            string sReceived = String.Empty;
            Int64 opTime = 0;
            UInt32 cnt = 0;

            try
            {
                serial = new SerialProtocol(btlPort, BTL_BAUD_RATE);          // Open serial bootloader serial port
                serial.Connect();
                // The same "SYS:BOOT=1" command, sent on the bootloader port, makes the MCU leave
                // the bootloader.
                serial.WriteLine("SYS:BOOT=1");
                serial.Disconnect();
            }
            catch (Exception e)
            {
                throw;
            }

            // The application gets 10 s to start before its port is opened.
            Thread.Sleep(APP_BOOT_GRACE_PERIOD);

            // Retry 25 times until common port opens
            bool connected = false;
            do
            {
                try
                {
                    serial = new SerialProtocol(appPort, baudRate);
                    connected = serial.Connect();
                }
                catch (Exception e)
                {
                }
                Thread.Sleep(200);
            } while (!connected && cnt++ < 25);
            if (cnt > 25) return false;
            
            try
            {
                cnt = 0;
                bool success = false;
                do
                {
                    success = serial.Transfer("?PMSG", out sReceived, out opTime);
                } while (!success && cnt++ < 20);

                serial.Disconnect();
            }
            catch (Exception e)
            {
                throw;
            }

            // A reply that still mentions "BTL" means the MCU is still in the bootloader, so the
            // exit counts as failed.
            if (sReceived.Contains("BTL") || cnt > 20) return false;

            return true;
        }

        /// <summary>
        /// Executes Erase Memory Command in bootloader mode
        /// </summary>
        /// <param name="btlPort">Name of serial port used for BOOTLOADER (UART1)</param>
        /// <returns>true if successful erase was made</returns>
        public static bool FlashErase(string btlPort)
        {
            SerialProtocol serial = null;       // BTL port serial port
            string sReceived = String.Empty;
            Int64 opTime = 0;

            try
            {
                serial = new SerialProtocol(btlPort, BTL_BAUD_RATE);
                serial.Connect();
                // ServiceAccess is called before any bootloader command on this port, here and in
                // Execute.
                serial.ServiceAccess();
            }
            catch (Exception e)
            {
                throw;
            }

            // Erasing the application area can take far longer than a normal reply, so the timeout
            // is raised to 20 s just for the delete command.
            serial.Timeout = BTL_FLASH_ERASE_PERIOD;
            bool success = false;
            try
            {
                success = serial.Transfer(BTL_DELETE_APP_CMD, out sReceived, out opTime);
                serial.Disconnect();
            }
            catch (Exception e)
            {
                throw;
            }

            // The bootloader accepts the command with ".", as it does each written record.
            return success && ".".Equals(sReceived);
        }

        /// <summary>
        /// Execute a HEX file to program BTL
        /// </summary>
        /// <param name="btlPort">BTL serial port name</param>
        /// <param name="filePath">Fully qulaified HEX file name to program BTL flash</param>
        /// <returns></returns>
        public static bool Execute(string btlPort, string filePath, long HEXRecords, bool displaySR)
        {
            SerialProtocol serial = null;       // BTL port serial port
            StreamReader fileStream = null;     // Stream to open HEX file for reading
            string sReceived = String.Empty;    // String received on serial port
            Int64 opTime = 0;

            // The static counter is reset so that it counts only the records sent in this run. It
            // is a class-wide value, shared by all callers.
            HexCnt = 0;

            // Open serial port
            try
            {
                serial = new SerialProtocol(btlPort, BTL_BAUD_RATE);
                serial.Connect();
                serial.ServiceAccess();
            }
            catch (Exception e)
            {
                throw;
            }

            // "Unlock" the bootloader to write to machine code to flash
            try
            {
                // Writes are unlocked before any record is sent. The matching lock is sent after
                // the last record.
                serial.Transfer(BTL_UNLOCK_CMD, out sReceived, out opTime);
            }
            catch (Exception e)
            {
                throw;
            }

            // Open HEX file
            try
            {
                fileStream = new StreamReader(filePath);
            }
            catch (Exception e)
            {
                throw;
            }

            string sRecord = String.Empty;
            do
            {
                // Send HEX Program command over serial port
                sReceived = String.Empty;                                   // Empty Received data buffer
                int errorCnt = 0;                                           // Note how many errors made
                bool success = false;
                int recordType = 0;                                         // Unused

                byte[] eipData = new byte[0xFF];                            // Unused
                byte[] rAddress = new byte[2];                              // Unused

                // Get next HEX record
                try
                {
                    sRecord = fileStream.ReadLine();
                    if (sRecord == null)
                    {    // End of file, exit
                        break;
                    }

                    // Parse HEX record
                    HEXFileDecoder dec = new HEXFileDecoder();             // HEX File Decoder
                    // Each line is checked locally before it is sent. A bad checksum or bad hex
                    // stops the transfer before that line reaches the device, and a parse
                    // exception also returns false.
                    if (!dec.ParseHEXRecord(sRecord, out rAddress, out recordType, out eipData)) return Abandon(serial, fileStream);
                }
                catch (Exception e)
                {
                    return Abandon(serial, fileStream);
                }

                // Send HEX commands
                do
                {
                    // The counter is checked before each send, so a record is tried at most 4
                    // times. The fifth pass locks the bootloader again and returns false.
                    if (errorCnt++ > 3) return Abandon(serial, fileStream);         // Give up after 4 attempts to send command

                    // Send Command
                    try
                    {
                        // The raw HEX line is sent unchanged behind the write prefix, and the
                        // bootloader checks and stores it itself.
                        success = serial.Transfer(BTL_WRITE_CMD + sRecord, out sReceived, out opTime);
                        if (displaySR)
                        {
                            if (success) Console.Write(".");
                            else Console.Write("x");
                        }
                    }
                    catch (Exception e)
                    {
                        throw;
                    }

                } while (!".".Equals(sReceived) || !success);

                // HexCnt counts records the bootloader accepted and can be compared with
                // HEXRecords for progress.
                HexCnt++;  
            } while (sRecord != null);

            // "Lock" the bootloader again to disable writing to flash memeory
            try
            {
                // Flash writes are locked again here once every line, including the End of File
                // record, has been accepted; a failed run locks them in Abandon.
                serial.Transfer(BTL_LOCK_CMD, out sReceived, out opTime);
                serial.Disconnect();
                fileStream.Close();
            }
            catch (Exception e)
            {
                throw;
            }

            return true;
        }

        /// <summary>
        /// Ends a failed Execute: locks flash writes again, closes the port and the HEX file.
        /// </summary>
        /// <returns>false, the result of the failed Execute</returns>
        private static bool Abandon(SerialProtocol serial, StreamReader fileStream)
        {
            string sReceived = String.Empty;
            Int64 opTime = 0;

            fileStream.Close();
            serial.Transfer(BTL_LOCK_CMD, out sReceived, out opTime);
            serial.Disconnect();
            return false;
        }

        /// <summary>
        /// Use SW Verion value as this can only be accessed
        /// by app after required bootloader code is executed.
        /// It can only be set within the supplier software.
        /// </summary>
        /// <param name="btlPort">Port on which to connect to STMFx</param>
        /// <param name="minSV">The Minimum SV value</param>
        /// <returns>Software version is at least the minimum</returns>
        public static bool VerifySV(string btlPort, float minSV)
        {
            SerialProtocol serial = null;       // Serial port
            string sReceived = String.Empty;    // String received on serial port
            Int64 opTime = 0;                   // Duration of the last transfer
            float sv = 0;                       // software version of target application

            try
            {
                serial = new SerialProtocol(btlPort, BTL_BAUD_RATE);
                if (!serial.Connect()) return false;

                // Get SW Version
                serial.Transfer("?SYS:SV", out sReceived, out opTime);
                serial.Disconnect();

                // The invariant culture makes "1.5" parse the same way on every system locale. A
                // reply that is not a plain number throws here.
                sv = float.Parse(sReceived, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                throw;
            }


            // The version is compared as a float, so "1.10" reads as 1.1 and counts as lower than
            // "1.5".
            if (sv >= minSV) return true;
            
            return false;
        }
    }
}
