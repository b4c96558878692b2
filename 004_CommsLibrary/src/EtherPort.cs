/*
 * Drives a networked device over TCP while presenting a serial-port-like interface. Each command
 * is wrapped in a binary packet with an 8-byte header, a sequence number and a trailing byte, and
 * the reply is matched against the same sequence number. Open connects and reads an initial
 * prompt, Transaction and GetParam do one request and one reply under a process-wide mutex, and
 * WriteLine with ReadByte offer a byte-stream view. ReadByte first returns an echo of the last
 * command, then the reply payload.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;



namespace CommsLibrary
{
    public class EtherPort : Device, ISerial, IDevice
    {
        private string promptText = "";
        /// <summary>
        /// Holds the part of the first reply read by Open, up to and including its first '&gt;'.
        /// </summary>
        public string PromptText
        {
            get
            {
                return promptText;
            }
        }

        private int baudrate = 115200;
        public int BaudRate
        {
            get
            {
                return baudrate;
            }
            // The setter discards the value, so the reported rate stays 115200.
            set
            {
            }
        }

        /// <summary>
        /// These serial settings report fixed values, and their setters discard what they are
        /// given.
        /// </summary>
        public Parity Parity { get { return Parity.None; } set { } }
        public StopBits StopBits { get { return StopBits.One; } set { } }
        public int DataBits { get { return 8; } set { } }

        private int delayBetweenBytes;
        public int DelayBetweenBytes { get { return delayBetweenBytes; } }

        private string portname = "Ethernet";
        public string PortName
        {
            get
            {
                return portname;
            }
            // The setter ignores the value, so the name stays "Ethernet".
            set
            {
                //can't change it after initialization
            }
        }

        private string ipAddress;
        public string IPAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                ipAddress = value;
            }

        }

        private int port = 55000;
        public int Port
        {
            get { return port; }
            set
            {
                port = value;
            }
        }

        private TcpClient etherport;

        private NetworkStream stream;

        /// <summary>
        /// Incremented by WriteLine before each send and compared with the SeqNum of the reply.
        /// Being a byte, it wraps from 255 to 0.
        /// </summary>
        private byte GetParamSeqNum =0;

        /// <summary>
        /// Minimum gap in milliseconds that Transaction enforces between the last reply and the
        /// next send.
        /// </summary>
        public int minTimeBetweenQueries = 10;

        private bool packetized = false;

        /// <summary>
        /// This setter is the only access. When true, WriteLine puts three prefix bytes before the
        /// command text.
        /// </summary>
        public bool Packetized
        {
            set
            {
                packetized = value;
            }
        }

		/// <summary>
		/// Static, so every EtherPort in the process uses one lock. System.Threading.Mutex is
		/// re-entrant for its owning thread, which lets Open call GetParam and Transaction call
		/// Close while the lock is held, as long as every wait is paired with a release.
		/// </summary>
		static Mutex mutex = new Mutex();

        /// <summary>
        /// Bytes waiting to be handed out by ReadByte: first the echo queued by WriteLine, then
        /// reply payloads.
        /// </summary>
        Queue<byte> replyQueue = new Queue<byte>();

        public EtherPort()
            : base()
        {
            TypeOfDevice = DeviceType.EthernetLaser;
            DeviceInstance = 0;
        }



        public override void Open()
        {
            if (GetMutex())
            {
                // Set before connecting so that the GetParam call below gets past Transaction's
                // Connected check. The catch blocks reset it when the connection fails.
                Connected = IsOpen = true;

                try
                {
                        etherport = new TcpClient(ipAddress, port);

                        stream = etherport.GetStream();
                        stream.ReadTimeout = 5000;
                }

                catch (ArgumentNullException e)
                {
                    Connected = IsOpen = false;
                }
                catch (SocketException e)
                {
                    Connected = IsOpen = false;
                }

                if (Connected)
                {
                    Thread.Sleep(500);

                    // Sends an empty command, which is just "\r", and keeps the reply as the
                    // prompt. Remove cuts everything after the first '>', so "Ready>xyz" becomes
                    // "Ready>". With no '>', IndexOf gives -1, Remove(0) runs, and the prompt is
                    // left empty.
                    if (GetParam("", out promptText) && PromptText != "")//flush out the buffer
                    {
                            promptText = PromptText.Remove(PromptText.IndexOf(">") + 1);
                    }

                }
                ReleaseMutex();
            }
        }

        public override void Close()
        {
            if (GetMutex())
            {
                if (etherport != null)
                {
                    stream.Close();
                    etherport.Close();
                }

                Connected = IsOpen = false;
                ReleaseMutex();
            }
        }

        public override bool SendCommand(string command)
        {
            string buffer;
            return Transaction(command, out buffer);
        }

        /// <summary>
        /// Sends one command and waits for one matching packet. It returns true only when the
        /// reply's SeqNum equals the number WriteLine just assigned. The reply text is the payload
        /// decoded as ASCII with NUL characters stripped from both ends. The echo WriteLine queues
        /// for ReadByte is not consumed here.
        /// </summary>
        public bool Transaction(string command, out string reply)
        {
            bool retval = false;

            SocketPacket newPacket=null;

            reply = "";
            if (!Connected) //kill it if the device drops off the network.
            {
                return false;
            }

            if (GetMutex())
            {

                //Enforce a minimum delay between queries...just because.
                TimeSpan timeDiff = DateTime.Now - LastReply;
                // If the last reply came 4 ms ago and minTimeBetweenQueries is 10, the thread
                // sleeps 6 ms before sending.
                int msec = (int)timeDiff.TotalMilliseconds;
                if (msec < minTimeBetweenQueries)
                {
                    Thread.Sleep(minTimeBetweenQueries - msec);
                }

                command.Trim();
                WriteLine(command);
                if (etherport != null && etherport.Connected)
                {
                    try
                    {
                        if (ReadPacket(out newPacket))
                        {
                            LastReply = DateTime.Now;
                            if (GetParamSeqNum == newPacket.SeqNum)
                            {
                                retval = true;
                            }
                            else
                            {
                                retval = false;
                            }
                        }
                        else
                        {
                            retval = false; //came opened but didn't find the packet
                        }

                    } //timeout exception will land here
                    catch (TimeoutException)
                    {
                        retval = false;
                    }
                    catch (Exception e)
                    {
                        // Any failure other than a timeout closes the connection, so later calls
                        // return false at the Connected check.
                        Close();
                        retval = false;
                    }



                    if (retval)
                    {
                        reply = System.Text.Encoding.ASCII.GetString(newPacket.Data);

                        reply=reply.Trim(new char[] { '\0' });
                    }

                }
                else
                {
                    retval = false;
                }

                ReleaseMutex();
            }

            return retval;
        }


        /// <summary>
        /// Polls the stream in 10 ms steps, first for the 8-byte header and then for the payload
        /// plus one trailing byte. Both phases share one 5-second window measured from the start.
        /// </summary>
        private bool ReadPacket(out SocketPacket replyPacket)
            {
            byte[] buffer = new byte[MaxPayloadLength];
            int dataRead = 0;
            int errorCounter = 0; //increment every time a spurious packet header is found, reset whenever a good packet is found
            DateTime startTime = DateTime.Now;
            replyPacket = new SocketPacket(MaxPayloadLength);

            bool retval = false;

            foreach (byte b in buffer) {
                buffer[b] = 0;
                }

            TimeSpan elapsed=DateTime.Now-startTime;
            while (dataRead < 8 && elapsed.TotalSeconds < 5) //read header: blocking
                {
                if (stream.DataAvailable)
                    {
                    buffer[dataRead++] = (byte)stream.ReadByte();
                    }
                else
                    {
                    Thread.Sleep(10);
                    }
                elapsed=DateTime.Now-startTime;
                }


            // Header length is little-endian in bytes 2 and 3. For example, bytes 05 00 mean 5
            // payload bytes, so 6 more bytes are read into the buffer starting at index 8.
            if ( dataRead == 8 ) //read the packet
                {
                int expected_bytes = buffer[2] + (buffer[3] << 8);
                expected_bytes ++; //increment for the seqnum byte. we have the channel byte separately.

                // A length too large for the buffer fails the read without draining those bytes.
                // WriteLine discards them before the next send.
                if ( expected_bytes < MaxPayloadLength )
                    {
                    dataRead = 0;

                    while (dataRead < expected_bytes && elapsed.TotalSeconds <5) //read the packet
                        {
                        if (stream.DataAvailable)
                            {
                            buffer[8+dataRead++] = (byte)stream.ReadByte();
                            }
                        else
                            {
                            Thread.Sleep(10);
                            }
                        elapsed=DateTime.Now-startTime;
                        }

                    if ( dataRead == expected_bytes )
                        {
                        // errorCounter is passed as the offset and is still 0 here, so parsing
                        // starts at the beginning of the buffer.
                        if (ByteArrayToPacket(buffer, errorCounter, ref replyPacket))
                            {
                                retval=true;
                            }
                            else
                            {
                                retval=false;
                            }
                        }
                    else //timed out waiting
                        {
                        retval=false;
                        }
                    }
                    else
                    {
                    retval = false;
                    } //dataRead incorrect number of bytes
                }

            return retval;

            }

		#region Accessors

		/// <summary>
		/// Succeeds only when the transaction matched its sequence number and the reply is
		/// non-empty.
		/// </summary>
		public override bool GetParam(string query, out string param)
		{
			if (Transaction(query, out param)) //regular command
			{
				if (param != "")
				{
					return true;
				}
			}

			return false;
		}

		public override bool GetParam(string query, out int param)
		{
			string value;

			// The result of the lookup is returned; when parsing fails,
			// param is 0.
			bool ok = GetParam(query, out value);
			Int32.TryParse(value, out param);

			return ok;
		}


		public override bool GetParam(string query, out float param)
		{
			string value;

			bool ok = GetParam(query, out value);
			// Invariant culture makes "1.5" parse as 1.5 whatever the machine's locale is. On a
			// failed parse, param is 0, and the result of the string lookup is still returned.
			float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out param);

			return ok;
		}

		/// <summary>
		/// Lays out the header with Signature and Length little-endian, then the payload. The array
		/// has one extra final byte that stays 0 here and is set by WriteLine.
		/// </summary>
		static private byte[] PacketToByteArray(SocketPacket obj)
			{
            byte[] rawData = new byte[obj.Length+8+1]; //4 byte header + length of payload + SeqNum + Channel + CRC
			rawData[0]=(byte)obj.Signature;
			rawData[1]=(byte)(obj.Signature>>8);
			rawData[2]=(byte)obj.Length;
			rawData[3]=(byte)(obj.Length>>8);
			rawData[4]=obj.VersionID;
			rawData[5]=obj.TagType;
			rawData[6]=obj.SeqNum;
            rawData[7]=obj.ChannelID;


			for (int index = 0; index < obj.Length; index++)
			{
				rawData[index + 8] = obj.Data[index];
			}
						
			return rawData;
			}


        /// <summary>
        /// Fills obj from arr. It returns false for a bad signature, and also when the stated
        /// length would run past the buffer, in which case the copy is clamped to fit.
        /// </summary>
        private bool ByteArrayToPacket(byte[] arr, int offset, ref SocketPacket obj)
            {
            int length;
            bool valid = true;

            obj.Signature = arr[1 + offset];
            obj.Signature = (ushort)((obj.Signature << 8) + arr[0 + offset]);

            // Little-endian, so a valid packet starts with the bytes F6 C7.
            if (obj.Signature != 0xC7F6) //wrong packet, probably corrupt data left in the buffer. clear it out.
                {
                return false;
                }

            obj.Length = arr[3 + offset];
            obj.Length = (ushort)((obj.Length << 8) + arr[2 + offset]);

            // obj.Data was sized to MaxPayloadLength by ReadPacket, so clamping keeps the copy
            // inside both arrays. With offset 0, any length of 2991 or more is clamped to 2991 and
            // reported as invalid.
            if (offset + obj.Length + 9 >= MaxPayloadLength) //4 byte header + length of payload + SeqNum + Channel + CRC
                {
                length = MaxPayloadLength - offset - 9;
                valid = false;
                }
            else
                {
                length = obj.Length;
                }
            
            obj.VersionID = arr[4 + offset];
            obj.TagType = arr[5 + offset];
            obj.SeqNum = arr[6 + offset];
            obj.ChannelID = arr[7 + offset];

            for (int i = 0; i < length; i++)
                {
                obj.Data[i] = arr[i + offset + 8];
                }

            // For tag type 0x05, the first two payload bytes are also stored as x and y.
            if (obj.TagType == 0x05)
                {
                obj.x = obj.Data[0];
                obj.y = obj.Data[1];
                }

            return valid;
            }



        const int MaxPayloadLength = 3000;
        private class SocketPacket
        {
            public ushort Signature;
			public ushort Length;
			public byte VersionID;
			public byte TagType;
			public byte SeqNum;
            public byte ChannelID;
			public byte[] Data;
            public int x, y; //for scope X,Y acquisition.
            /// <summary>
            /// Sets the signature and version used for outgoing packets and sizes Data to the
            /// payload length.
            /// </summary>
            public SocketPacket(ushort length)
            {
				Length = length;
                Signature = 0xC7F6;
                VersionID = (byte)1;
                Data = new byte[length];
                x = y = 0;
            }

			/// <summary>
			/// Leaves Data null, so this instance cannot be passed to PacketToByteArray.
			/// </summary>
			public SocketPacket()
			{
				Signature = (ushort)0;
				Length= (ushort)0;
				VersionID= (byte)0;
			}
        }

        #endregion
		
		/// <summary>
		/// Builds and sends one packet, and on success queues an echo of the command for ReadByte.
		/// For example, "ON" becomes "ON\r", a 3-byte payload, and 12 bytes on the wire: 8 header
		/// bytes, 3 text bytes, and 0xFF. Packetized, the payload is 6 bytes: two zeros, the count
		/// 6, then the text.
		/// </summary>
		public void WriteLine(string command)
        {
            LastQuery = DateTime.Now;
            command += "\r";
            byte[] dataToSend = new byte[command.Length + 9];
			// The packet length is the command length including the added '\r', plus three slots
			// in Data when the packetized branch writes its prefix bytes before the text.
			SocketPacket sentPacket = new SocketPacket((ushort)(packetized ? command.Length + 3 : command.Length));
			if (packetized)
			{
				sentPacket.Data[0] = 0x00;//probably not a 0 TagType
				sentPacket.Data[1] = 0x00;//See Easy2 programming guide for details on formatting tag types
				sentPacket.Data[2] = (byte)(command.Length + 3);
				for (int i = 3; i < command.Length + 3; i++)
				{
					// Convert.ToByte throws for characters above 255, and that happens before any
					// send.
					sentPacket.Data[i] = Convert.ToByte(command[i - 3]);
				}
			}
			else
			{
				for (int i = 0; i < command.Length; i++)
				{
					sentPacket.Data[i] = Convert.ToByte(command[i]);
				}

			}

			GetParamSeqNum++;
			sentPacket.SeqNum = GetParamSeqNum;

			dataToSend = PacketToByteArray(sentPacket);

			// Sets the final byte that PacketToByteArray left at 0.
			dataToSend[sentPacket.Length+8]=0xFF; //expose the CRC

            if (etherport != null && etherport.Connected) //this is critical for exception handling...else the exception is while writing, and the try block won't catch it.
            {
				try
				{
                    //Clear out the read buffer. It may have spurious data in it that we don't want
                    while (stream.DataAvailable)
                    {
                        // Discards stale bytes so that the next ReadPacket starts on this
                        // command's reply header.
                        stream.ReadByte();
                    }

                    replyQueue.Clear(); //shouldn't happen, but clear out replies if something like this pops back up.


                    // If this write or the drain above throws, the connection is closed, so
                    // Transaction's check right after sees it as disconnected and returns false.
                    stream.Write(dataToSend, 0, dataToSend.Length);

                    //For compatibility with RS232 serial, ReadLine (read_string) should return a reply.
                    command = command.Trim();
                    //So we echo back the command...
                    char[] substring = command.ToCharArray();
                    foreach (char ch in substring)
                    {
                        replyQueue.Enqueue((byte)ch);
                    }
                }
				catch (Exception e)
				{
                    Close();
				}
            }
        }

		public string ReadLine()
        {
            return "";
        }

        public void WriteByte(char x)
        {

        }

        /// <summary>
        /// Returns queued bytes first, and reads a new packet only when the queue is empty. A reply
        /// whose SeqNum does not match queues nothing, so the call ends in the TimeoutException
        /// below, just as an empty read does.
        /// </summary>
        public int ReadByte()
        {
            if (replyQueue.Count == 0)
            {
                SocketPacket reader = null;

                if (etherport != null && etherport.Connected)
                {
                    try
                    {
                        if (ReadPacket(out reader))
                        {
                            LastReply = DateTime.Now;
                            if (GetParamSeqNum == reader.SeqNum) //correct sequence number?
                            {
                                int i = 0;
                                // Queues exactly as many bytes as the Length in the received
                                // header.
                                while (i < reader.Length)
                                {
                                    replyQueue.Enqueue(reader.Data[i++]);
                                }
                            }
                        }
                    }

                    catch(TimeoutException e)
                    {         
                        //don't log these.
                    }

                    catch (Exception e)
                    {
                        Close();
                    }

                }
             }

            if (replyQueue.Count > 0)
            {
                return replyQueue.Dequeue();
            }
            else
            {
                throw new TimeoutException(); //better to capture this as an exception that time out the transaction quickly rather over waiting.
            }

        }



		/// <summary>
		/// Blocks with no time limit until the shared mutex is free.
		/// </summary>
		public bool GetMutex()
		{
			return mutex.WaitOne();
		}

		public void ReleaseMutex()
		{
			mutex.ReleaseMutex();
		}
    }

}
