/*
 * Programs a board over a serial port from a Motorola S-record file. CountSrecords reads the whole
 * file through ValidateSrecord and ConvertBlock, which check each record's layout and checksum,
 * count the records and build a 16-bit word sum of the S3 data. It must run before a download
 * because the count and the sum are reset only there, and DownloadFile calls it first.
 * DownloadFile then sends the file record by record through SendSrecord, which waits for an XON
 * acknowledgement, and it asks the board to enter its bootloader and retries when the first data
 * record is refused. When extended mode was reached, the board's reported checksum is compared
 * with the file sum before RUN is sent, and the method can then poll until the started software
 * answers.
 */
using System;
using System.Linq;

namespace WPFLibrary.Bootloaders
{
    public class FreescaleBootloader
    {
        /// <summary>
        /// Serial link for all traffic; its read timeout is what ends the drain and wait loops
        /// below.
        /// </summary>
        CommsLibrary.ChameleonPort port;
        public delegate void ProgressDelegate(int progress, int total);
        public delegate void StatusDelegate(string status);
        /// <summary>
        /// Both events start with an empty handler, so they can be raised without a null check even
        /// when nothing is subscribed.
        /// </summary>
        public event StatusDelegate statusEvent = delegate { };
        public event ProgressDelegate progressEvent = delegate { };

        /// <summary>
        /// Path of the S-record file; it must be set before CountSrecords or DownloadFile, which
        /// both open the file by name.
        /// </summary>
        public string filename ="";
        /// <summary>
        /// Seconds DownloadFile keeps polling for the started software before it reports failure.
        /// </summary>
        public int softwareStartTimeout = 30;

        /// <summary>
        /// Record count from the last CountSrecords run, used as the total in progress events.
        /// </summary>
        public int totalSrecords = 0;

        /// <summary>
        /// When true, DownloadFile holds the port mutex for the whole download and releases it at
        /// the end.
        /// </summary>
        public bool useMutex = true;
        public bool xOnDelay = false;

        /// <summary>
        /// ASCII flow-control codes; the board sends XON after it accepts a record.
        /// </summary>
        const int XON = 0x11;
        const int XOFF = 0x13;
        /// <summary>
        /// Sum of the S3 data words other than 0xffff, built by ValidateSrecord and compared with
        /// the board's CHK reply.
        /// </summary>
        uint fileCheckSum;
        /// <summary>
        /// Set once the bootloader confirms extended mode; it turns on the checksum check and turns
        /// off the per-record delay.
        /// </summary>
        bool extendedMode = false;

        public FreescaleBootloader(CommsLibrary.ChameleonPort _pt)
        {
            port = _pt;//open port should already be open passed in
            
        }

        /// <summary>
        /// Reads the file line by line, stops at the first invalid record and reports its line
        /// number, and returns false for that or for a file error; as a side effect it rebuilds
        /// fileCheckSum.
        /// </summary>
        public bool CountSrecords()
        {
            bool success = true;
            totalSrecords = 0;
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(filename);
                string text = sr.ReadLine();
                // Reset here because ValidateSrecord only adds to it, so reading the file a second
                // time would otherwise double the sum.
                fileCheckSum = 0;
                while (success && text != null)
                {
                    if (ValidateSrecord(text))
                    {
                        totalSrecords++;
                    }
                    else
                    {
                        if (text.Length > 0 && text[0]==-1) //incase we open a binary file this is the error response
                        {
                            continue;
                        }
                        success = false;
                        // totalSrecords counts only the valid lines before this one, so adding one
                        // gives the failing line, e.g. a failure on the third line reports 3.
                        if (statusEvent != null) statusEvent("There is a problem on line " + (totalSrecords + 1).ToString() + " of the file: " + filename);
                        
                    }

                    text = sr.ReadLine();
                }
                sr.Close();
                sr.Dispose();
            }
            catch (System.IO.FileNotFoundException)
            {
                if (statusEvent != null) statusEvent("File not found: " + filename);
                success = false;
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                if (statusEvent != null) statusEvent("Folder not found: " + filename);
                success = false;
            }
            catch (System.IO.IOException)
            {
                if (statusEvent != null) statusEvent("Could not open file: " + filename);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Accepts only S0, S3 and S7 records, each parsed as a count byte, four address bytes,
        /// data and a checksum byte, and returns false on bad hex, a bad length or a bad checksum.
        /// S3 data is also added to fileCheckSum.
        /// </summary>
        bool ValidateSrecord(string sRecord)
        {
            bool result = true;
            byte sRecordChecksum;
            const uint MAX_REQUEST_SIZE = 80;
            uint calculatedChecksum, readChecksum;
            uint requestSize=0;
            uint Start_Address;
            byte[] data = new byte[MAX_REQUEST_SIZE];


            if (sRecord.Length >= 4 && sRecord[0] == 'S' && (sRecord[1] == '0' | sRecord[1] == '3' | sRecord[1] == '7'))
            {
                sRecordChecksum = 0;
                /*count*/
                result &= ConvertBlock(sRecord.Substring(2), data, ref sRecordChecksum, 1, false);

                // The count covers four address bytes and the checksum byte, so five are removed;
                // a count under five wraps the unsigned value to a huge number, which the size
                // check below rejects.
                requestSize = (uint)data[0] - 5;//4 add checksum

                // Characters needed: 2 for the type, 2 for the count, 8 for the address, two per
                // data byte and 2 for the checksum, e.g. 16 data bytes need 14 + 32 = 46.
                if (requestSize <= MAX_REQUEST_SIZE && sRecord.Length >= 14 + requestSize * 2)
                {
                    // The address is read in reverse so data[0] holds the least significant byte,
                    // which lets the next line assemble the value directly.
                    result &= ConvertBlock(sRecord.Substring(4), data, ref sRecordChecksum, 4, true);
                    Start_Address = (uint)data[0] + ((uint)data[1] << 8) + ((uint)data[2] << 16) + ((uint)data[3] << 24);
                    result &= ConvertBlock(sRecord.Substring(12), data, ref sRecordChecksum, requestSize, false);

                    // The sum is taken before the checksum byte is converted, because that
                    // conversion also adds to sRecordChecksum.
                    calculatedChecksum = sRecordChecksum;
                    if (result && sRecord[1]=='3')
                    {
                        // Pairs data bytes little-endian, e.g. 0x34 then 0x12 gives 0x1234; words
                        // equal to 0xffff are left out of the sum.
                        for (uint i = 0; i < requestSize; i += 2)
                        {
                            uint word = data[i] + ((uint)(data[i + 1]) << 8);
                            if (word != 0xffff)
                            {
                                fileCheckSum += word;
                            }
                        }
                    }
                    result &= ConvertBlock(sRecord.Substring((int)(12 + requestSize * 2)), data, ref sRecordChecksum, 1, false);
                    readChecksum = data[0];

                    // The record checksum is the ones' complement of the low byte of the sum, e.g.
                    // count 05 and address 00000000 sum to 5, so the record must end in FA.
                    calculatedChecksum = 0xff - (calculatedChecksum & 0xff);
                    if (readChecksum != calculatedChecksum)
                    {
                        result = false;
                    }
                }
                else
                {
                    result = false;
                }

            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Parses dataLength hex pairs from the start of text into Bytes, either forward or from
        /// the last index down, adding each byte to the running checksum, which wraps at 256
        /// because it is a byte. It stops at the first bad pair, and the caller's length checks
        /// keep Substring in range.
        /// </summary>
        bool ConvertBlock(string text, byte[] Bytes, ref byte sRecordChecksum, uint dataLength, bool reverse)
        {
            bool result = true;
            uint totalLen = dataLength;
            uint i;
            uint j = 0;

            if (reverse)
            {
                i = dataLength - 1;
            }
            else
            {
                i = 0;
            }

            while (dataLength != 0 & result)
            {
                byte data;
                result = AsciiToHex(text.Substring((int)j, 2), out data);
                sRecordChecksum += data;
                Bytes[i] = data;
                if (reverse)
                {
                    i--;
                }
                else
                {
                    i++;
                }
                j += 2;
                dataLength--;

            }
            return result;
        }

        /// <summary>
        /// Parses two hex characters; any conversion error gives false with data set to 0.
        /// </summary>
        bool AsciiToHex(string text, out byte data)
        {
            bool result = true;
            try
            {
                data = Convert.ToByte(text, 16);
            }
            catch (Exception)
            {
                data = 0;
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Default download: waits for the software to start and uses no per-record delay.
        /// </summary>
        public bool DownloadFile()
        {
            return DownloadFile(true, 0);
        }
        public bool DownloadFile(bool waitForStart)
        {
            return DownloadFile(waitForStart, 0);
        }

        /// <summary>
        /// Returns true only when every step succeeds, including the start check when it is
        /// requested. sRecordDelay is a pause in milliseconds between data records, used only
        /// outside extended mode. The port's original baud rate is restored before the method
        /// returns.
        /// </summary>
        public bool DownloadFile(bool waitForStart, int sRecordDelay)
        {
            int temp_result;
            int initialBaudRate = port.laserPort.BaudRate;
            int lineNumber = 0;
            DateTime startTime = DateTime.Now;
            bool lastTransmissionSuccessful = true;
            string sRecord;
            string response ="";
            System.IO.StreamReader sr = null;

            extendedMode = false;

            // Counting first also rebuilds fileCheckSum; a bad file leaves the flag false so
            // nothing is sent, but the mutex is still taken and released.
            lastTransmissionSuccessful = CountSrecords();
            bool gotMutex = false;
            if (useMutex)
            {
                gotMutex = port.GetMutex();
                if (!gotMutex)
                {
                    lastTransmissionSuccessful = false;
                    statusEvent("Failed to get mutex");
                }
            }
            if (lastTransmissionSuccessful)
            {
                sr = new System.IO.StreamReader(filename);

                sRecord = sr.ReadLine();
                // The first line is sent without waiting for XON and followed by a one-second
                // pause; the reply to the second line decides whether the bootloader is already
                // listening.
                SendSrecord(sRecord, false);
                lineNumber++;
                progressEvent(lineNumber, totalSrecords);
                System.Threading.Thread.Sleep(1000);
                sRecord = sr.ReadLine();
                lineNumber++;
                progressEvent(lineNumber, totalSrecords);
                lastTransmissionSuccessful = SendSrecord(sRecord, true);

                int attempts = 0;
                // Up to three recovery attempts run, since attempts 0, 1 and 2 pass the test, when
                // the second line was not acknowledged.
                while (!lastTransmissionSuccessful && attempts++<=2)
                {
                    lastTransmissionSuccessful = true;
                    if (port.laserPort.BaudRate != initialBaudRate)
                    {
                        port.laserPort.BaudRate = initialBaudRate;
                    }


                    // Drains pending input; the loop ends only when ReadByte times out.
                    try
                    {
                        while (true) //clear buffer
                        {
                            temp_result = port.laserPort.ReadByte();
                        }
                    }
                    catch (TimeoutException) { }

                    try
                    {
                        // Asks the running software to start its bootloader, then switches to
                        // 115200 baud and reads lines, dropping leading NUL characters, until the
                        // extended-mode prompt arrives; a timeout leaves extendedMode false.
                        statusEvent("Starting bootloader");
                        port.laserPort.WriteLine("");
                        response = port.laserPort.ReadLine();
                        port.laserPort.WriteLine("?C");
                        response = port.laserPort.ReadLine();
                        System.Threading.Thread.Sleep(100);
                        port.laserPort.WriteLine("BOOT=LOADER");
                        if (initialBaudRate != 115200) port.BaudRate = 115200;
                        while (response != " Send EX=1 to enter extended mode")
                        {
                            
                            response = port.laserPort.ReadLine();
                            response = response.TrimStart((char)0);
                        }
                        if (response == " Send EX=1 to enter extended mode") extendedMode = true;
                    }
                    catch (TimeoutException) { }

                    if (extendedMode)
                    {
                        System.Threading.Thread.Sleep(500);
                        port.laserPort.WriteLine("EX=1");
                        try
                        {
                            while (response != " Entered Extended Mode")
                            {
                                response = port.laserPort.ReadLine();
                            }
                        }
                        catch (TimeoutException) 
                        {
                            
                        }

                        if (response == " Entered Extended Mode")
                        {
                            statusEvent("Bootloader entered extended mode");
                        }
                        else
                        {
                            statusEvent("Bootloader failed to enter extended mode");
                            lastTransmissionSuccessful = false;
                        }
                    }
                    // Unless extended mode was refused, the file is reopened and restarted from
                    // its first line with the same two-line exchange.
                    if (lastTransmissionSuccessful)
                    {
                        sr.Close();
                        sr.Dispose();
                        sr = new System.IO.StreamReader(filename);
                        lineNumber = 0;
                        sRecord = sr.ReadLine();
                        SendSrecord(sRecord, false);
                        lineNumber++;
                        progressEvent(lineNumber, totalSrecords);
                        System.Threading.Thread.Sleep(1000);

                        sRecord = sr.ReadLine();
                        lineNumber++;
                        progressEvent(lineNumber, totalSrecords);
                        lastTransmissionSuccessful = SendSrecord(sRecord, true);
                    }
                }
            }
            
            // Sends the remaining lines in order, stopping at the end of the file or at the first
            // record SendSrecord does not acknowledge.
            if (lastTransmissionSuccessful)
            {
                statusEvent("Downloading ...");
                sRecord = sr.ReadLine();
                while (lastTransmissionSuccessful && sRecord!=null)
                {

                    lineNumber++;
                    progressEvent(lineNumber, totalSrecords);
                    lastTransmissionSuccessful = SendSrecord(sRecord, true);
                    sRecord = sr.ReadLine();
                    if(sRecordDelay !=0 && extendedMode==false)System.Threading.Thread.Sleep(sRecordDelay);
                }
                sr.Close();
                sr.Dispose();
            }

            if (lastTransmissionSuccessful)
            {
                // Outside extended mode the board is told to run without any checksum check.
                if (!extendedMode)
                {
                    port.laserPort.WriteLine("RUN");
                }else
                {
                    statusEvent("Validating checksum");
                    System.Threading.Thread.Sleep(100);
                    port.laserPort.WriteLine("CHK");
                    response = "";
                    try
                    {
                        // Reads lines until one contains "0x" or a read times out.
                        while ((response.Length<2) || !response.Contains("0x"))
                        {
                            response = port.laserPort.ReadLine();
                        }
                    }catch (TimeoutException) { }

                    if (response.Contains("0x"))
                    {
                        uint Checksum = 0;
                        // Convert.ToUInt32 with base 16 accepts the 0x prefix, so only extra text
                        // after the number makes it throw.
                        response = response.Substring(response.IndexOf("0x"));
                        try
                        {
                            Checksum = Convert.ToUInt32(response, 16);
                        }
                        catch (Exception)
                        {
                            statusEvent("Failed to read the checksum from the board");
                            lastTransmissionSuccessful = false;
                        }

                        // RUN is sent only when the board's checksum equals the 32-bit sum built
                        // while the file was counted.
                        if (Checksum == fileCheckSum)
                        {
                            port.laserPort.WriteLine("RUN");
                        }
                        else
                        {
                            statusEvent("The flash memory checksum does not match the file checksum");
                            lastTransmissionSuccessful = false;
                        }
                    }
                    else
                    {
                        statusEvent("Failed to read the file checksum");
                        lastTransmissionSuccessful = false;
                    }
                }

                // Waits two seconds, then discards everything the board sends until a read times
                // out.
                System.Threading.Thread.Sleep(2000);
                try
                {
                    while (true) //clear buffer
                    {
                        temp_result = port.laserPort.ReadByte();
                        if (temp_result == 13)	// CR
                        {
                        }
                        else if (temp_result == 10)	// LF
                        {
                        }
                        else if (temp_result == XON)	// XON
                        {
                        }
                        else if (temp_result == XOFF)	// XOFF
                        {
                        }

                    }
                }
                catch (TimeoutException) { }

            }
            // Restored even after a failure, since the bootloader exchange may have switched the
            // link to 115200.
            if (port.laserPort.BaudRate != initialBaudRate)
            {
                port.laserPort.BaudRate = initialBaudRate;
            }

            if(lastTransmissionSuccessful & waitForStart)
            {
                
                statusEvent("Waiting for software to start");
                startTime = DateTime.Now;
                TimeSpan elapsedTime;
                string str = "";
                // Polls once a second with E=1 and ?SV until a reply contains SV or
                // softwareStartTimeout seconds pass; timeouts are ignored so that polling
                // continues.
                do
                {
                    try
                    {
                        System.Threading.Thread.Sleep(1000);
                        port.laserPort.WriteLine("E=1");
                        str = port.ReadLine();
                        port.laserPort.WriteLine("?SV");
                        str = port.laserPort.ReadLine();
                    }
                    catch (TimeoutException) { }
                    elapsedTime = DateTime.Now - startTime;
                } while (!str.Contains("SV") && elapsedTime.TotalSeconds < softwareStartTimeout);

                if (str.Contains("SV"))
                {
                    statusEvent("Success");
                }
                else
                {
                    statusEvent("The software failed to start");
                    lastTransmissionSuccessful = false;
                }
            }

            // Released only when it was obtained in this call.
            if (gotMutex) port.ReleaseMutex();
            return lastTransmissionSuccessful;
        }

        /// <summary>
        /// Sends one record and reports whether XON came back. S7 records, and any send without
        /// waitForXon, are written once, followed by a one-second pause, and always count as
        /// acknowledged. Otherwise the record is sent up to five times, and after each send bytes
        /// are read until a read fails or XON arrives together with a '.' or an 'x'. Only a '.'
        /// stops the resending, so XON with 'x' leads to another send, and after five sends the
        /// result is whether the last one saw XON.
        /// </summary>
        bool SendSrecord(string sRecord, bool waitForXon)
        {
            bool receivedAck = false;
            bool gotChar = true;
            bool gotPeriod = false;
            bool gotX = false;
            char rChar =(char)0;
            int cnt = 0;
            int attempts;
            string str ="";


            if (!waitForXon || sRecord[1] == '7')
            {
                port.laserPort.WriteLine(sRecord);
                System.Threading.Thread.Sleep(1000);
                receivedAck = true;
            }
            else
            {
                attempts = 0;
                while (attempts++ < 5 && !gotPeriod)
                {
                    port.laserPort.WriteLine(sRecord);
                    receivedAck = false;
                    gotPeriod = false;
                    gotX = false;
                    gotChar = true;
                    while (gotChar && !(receivedAck & gotPeriod) && !(receivedAck & gotX))
                    {
                        gotChar = false;
                        try
                        {
                            rChar = (char)port.laserPort.ReadByte();
                            gotChar = true;
                        }
                        catch (Exception) { }
                        if (gotChar)
                        {
                            if (rChar == '.') gotPeriod = true;
                            if (rChar == 'x') gotX = true;
                            if (rChar == XON) receivedAck = true;
                            str += rChar;
                            cnt++;
                        }
                    }
                }
            }

            return receivedAck;
        }
    }
}
