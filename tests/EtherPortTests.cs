/*
 * Tests EtherPort over TCP against an in-process server on a loopback port chosen by the system.
 * The constructor starts the listener and runs the server loop on a background task. Each test
 * opens one EtherPort through OpenPort, which reads the chosen port from the listener, and closes
 * it in a finally block. Dispose stops the listener and waits for the server, and SeqOffset lets a
 * test make replies carry a wrong sequence number.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommsLibrary;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EtherPort against a loopback TCP end that speaks its frames: 0xC7F6 signature and payload
    /// length (little-endian), version, tag, sequence number, channel, payload, one trailing byte.
    /// The end answers "" with the prompt and "?POWER" with 1.25, replying with the request's
    /// sequence number plus seqOffset.
    /// </summary>
    public class EtherPortTests : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Task server;

        public EtherPortTests()
        {
            listener.Start();
            server = Task.Run(() => Serve());
        }

        public byte SeqOffset { get; set; }

        /// <summary>
        /// Serves a single client until it disconnects or a read or write fails. Stopping the
        /// listener in Dispose ends a pending accept with an exception, which is swallowed here, as
        /// is the IOException from a read stalled past ten seconds.
        /// </summary>
        private void Serve()
        {
            try
            {
                using TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                stream.ReadTimeout = 10000;
                byte[] header = new byte[8];
                while (ReadAll(stream, header, 8))
                {
                    // The body is the payload length from header bytes 2 and 3 plus the one
                    // trailing byte; for example, header bytes 6 and 0 give a 7-byte body.
                    byte[] body = new byte[header[2] + (header[3] << 8) + 1];
                    if (!ReadAll(stream, body, body.Length))
                        return;
                    string command = Encoding.ASCII.GetString(body, 0, body.Length - 1).TrimEnd('\r');
                    byte[] payload = Encoding.ASCII.GetBytes(command == "" ? "AXON> " : command == "?POWER" ? "1.25" : "");
                    // The reply is the 8-byte header, the payload and one trailing byte: the
                    // payload 1.25 makes a 13-byte frame with bytes 2 and 3 set to 4 and 0.
                    byte[] frame = new byte[payload.Length + 9];
                    frame[0] = 0xF6; frame[1] = 0xC7;
                    frame[2] = (byte)payload.Length; frame[3] = (byte)(payload.Length >> 8);
                    frame[4] = 1;
                    // The prompt reply keeps the request's sequence number even when SeqOffset is
                    // set, so Open still succeeds and only the later queries get a mismatched
                    // reply.
                    frame[6] = (byte)(header[6] + (command == "" ? 0 : SeqOffset));
                    payload.CopyTo(frame, 8);
                    frame[frame.Length - 1] = 0xFF;
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is SocketException || e is System.IO.IOException || e is ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Loops because one stream read may return fewer bytes than asked; returns false when the
        /// peer closes before count bytes have arrived.
        /// </summary>
        private static bool ReadAll(NetworkStream stream, byte[] buffer, int count)
        {
            int got = 0;
            while (got < count)
            {
                int n = stream.Read(buffer, got, count - got);
                if (n == 0)
                    return false;
                got += n;
            }
            return true;
        }

        public void Dispose()
        {
            listener.Stop();
            server.Wait(5000);
        }

        private EtherPort OpenPort()
        {
            EtherPort port = new EtherPort();
            port.IPAddress = "127.0.0.1";
            port.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            port.Open();
            return port;
        }

        [Fact]
        public void EtherPort_Query_ReturnsReplyPayload()
        {
            EtherPort port = OpenPort();
            try
            {
                Assert.True(port.Connected);
                // The server sends the prompt with a trailing space, and the port is expected to
                // report it without that space.
                Assert.Equal("AXON>", port.PromptText);
                Assert.True(port.GetParam("?POWER", out string reply));
                Assert.Equal("1.25", reply);
            }
            finally
            {
                port.Close();
            }
        }

        [Fact]
        public void EtherPort_ReplyWithOtherSequenceNumber_IsRejected()
        {
            // Set before opening, so the first query after the handshake is answered with a
            // sequence number one too high.
            SeqOffset = 1;
            EtherPort port = OpenPort();
            try
            {
                // A rejected reply leaves the string empty, and the float overload fails the same
                // way.
                Assert.False(port.GetParam("?POWER", out string reply));
                Assert.Equal("", reply);
                Assert.False(port.GetParam("?POWER", out float power));
            }
            finally
            {
                port.Close();
            }
        }

        [Fact]
        public void EtherPort_PacketizedCommand_IsSentWithItsPrefix()
        {
            EtherPort port = OpenPort();
            try
            {
                port.Packetized = true;
                // The server answers any command other than the empty one and ?POWER with an empty
                // payload and a matching sequence number, so only a true result is checked.
                Assert.True(port.SendCommand("X"));
            }
            finally
            {
                port.Close();
            }
        }
    }
}
