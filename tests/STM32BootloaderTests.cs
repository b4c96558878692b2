/*
 * Each test sets answer to choose the simulated bootloader's replies, calls STM32FXBTL or
 * SerialProtocol through the host pty, and then checks the lines the device thread recorded. The
 * constructor starts socat and the device thread, and Dispose stops them. The received list is
 * shared by both threads and is touched only under its lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using STM32FX;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The STM32 firmware upgrade over a socat pty pair: STM32FXBTL on one end, a bootloader
    /// played by the test on the other. Replies end with 0x03 CR LF, as SerialProtocol expects.
    /// </summary>
    [Collection("STM32")]
    public class STM32BootloaderTests : IDisposable
    {
        /// <summary>
        /// These are Intel HEX data records; EndOfFile is the standard end-of-file record.
        /// </summary>
        private const string Data1 = ":10010000214601360121470136007EFE09D2190140";
        private const string Data2 = ":100110002146017E17C20001FF5F16002148011928";
        private const string EndOfFile = ":00000001FF";

        /// <summary>
        /// A unique folder keeps the pty links of separate runs apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "stm32-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly SerialPort device;
        private readonly Thread deviceThread;
        private volatile bool running = true;
        private readonly List<string> received = new List<string>();
        private Func<string, string> answer;

        private string HostEnd => Path.Combine(dir, "COMA");

        public STM32BootloaderTests()
        {
            Directory.CreateDirectory(dir);
            string deviceEnd = Path.Combine(dir, "COMB");
            // raw,echo=0 passes bytes unchanged and sends nothing back on its own, so every reply
            // comes from RunDevice.
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={HostEnd} pty,raw,echo=0,link={deviceEnd}") { UseShellExecute = false });
            Stopwatch sw = Stopwatch.StartNew();
            // socat creates the links asynchronously. The loop waits up to five seconds, after
            // which opening a missing link throws.
            while (!(File.Exists(HostEnd) && File.Exists(deviceEnd)) && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            // The 100 ms read timeout lets RunDevice check running often enough for Dispose's Join
            // to end it.
            device = new SerialPort(deviceEnd, 115200) { NewLine = "\r\n", ReadTimeout = 100 };
            device.Open();
            // As a background thread it cannot keep the process alive if the two-second Join gives
            // up.
            deviceThread = new Thread(RunDevice) { IsBackground = true };
            deviceThread.Start();
        }

        public void Dispose()
        {
            // The loop is stopped before the port closes, so the thread leaves on a timeout rather
            // than on a port error.
            running = false;
            deviceThread.Join(2000);
            device.Close();
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit(2000);
            socat.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>Records each line and answers it; PROMPT= and ECHO= settings get no answer.</summary>
        private void RunDevice()
        {
            while (running)
            {
                string line;
                // A timeout only means no line has arrived yet. Any other error, such as the port
                // closing, ends the thread.
                try { line = device.ReadLine(); }
                catch (TimeoutException) { continue; }
                catch (Exception) { return; }
                // The lock is needed because the test thread reads the list through Received while
                // this thread adds to it.
                lock (received) received.Add(line);
                if (line.StartsWith("PROMPT=") || line.StartsWith("ECHO="))
                    continue;
                // answer is read for each line, so a test's assignment applies to everything sent
                // after it.
                device.Write("\t" + answer(line) + (char)0x03 + "\r\n");
            }
        }

        private string HexFile(params string[] lines)
        {
            string path = Path.Combine(dir, "app.hex");
            File.WriteAllLines(path, lines);
            return path;
        }

        private List<string> Received(string prefix)
        {
            // FindAll copies the matches while the lock is held, giving the asserts a stable list.
            lock (received) return received.FindAll(l => l.StartsWith(prefix));
        }

        [Fact]
        public void Execute_WritesEachRecordBetweenUnlockAndLock()
        {
            answer = line => line.StartsWith("BTL:W=") ? "." : "";

            Assert.True(STM32FXBTL.Execute(HostEnd, HexFile(Data1, Data2, EndOfFile), 3, false));

            // HexCnt counts all three records, the end-of-file one included.
            Assert.Equal(3, STM32FXBTL.HexCnt);
            Assert.Equal(new[] { "BTL:W=" + Data1, "BTL:W=" + Data2, "BTL:W=" + EndOfFile }, Received("BTL:W="));
            List<string> locks = Received("BTL:LOCK=");
            Assert.Equal(new[] { "BTL:LOCK=0", "BTL:LOCK=1" }, locks);
            lock (received)
            {
                // Unlock must come before the first record, and relock after the end-of-file
                // record.
                Assert.True(received.IndexOf("BTL:LOCK=0") < received.IndexOf("BTL:W=" + Data1));
                Assert.True(received.IndexOf("BTL:LOCK=1") > received.IndexOf("BTL:W=" + EndOfFile));
            }
        }

        [Fact]
        public void Execute_RecordRefusedFourTimes_GivesUpLockedAndDisconnected()
        {
            answer = line => line.StartsWith("BTL:W=") ? "E" : "";

            Assert.False(STM32FXBTL.Execute(HostEnd, HexFile(Data1, EndOfFile), 2, false));

            // A record refused every time is sent four times in all. Execute then still relocks
            // and sends PROMPT=1 once.
            Assert.Equal(4, Received("BTL:W=" + Data1).Count);
            Assert.Equal(new[] { "BTL:LOCK=0", "BTL:LOCK=1" }, Received("BTL:LOCK="));
            Assert.Equal(new[] { "PROMPT=1" }, Received("PROMPT=1"));
        }

        [Theory]
        [InlineData(".", true)]
        [InlineData("E", false)]
        public void FlashErase_ReportsWhetherTheBootloaderAcceptedTheDelete(string reply, bool expected)
        {
            answer = line => line == "BTL:DELAPP=1" ? reply : "";

            Assert.Equal(expected, STM32FXBTL.FlashErase(HostEnd));
        }

        [Fact]
        public void Execute_BadRecordInFile_StopsBeforeSendingIt()
        {
            answer = line => line.StartsWith("BTL:W=") ? "." : "";
            // Replacing the last checksum byte with 00 makes the second record invalid, so only
            // Data1 is sent.
            string badChecksum = Data2.Substring(0, Data2.Length - 2) + "00";

            Assert.False(STM32FXBTL.Execute(HostEnd, HexFile(Data1, badChecksum, EndOfFile), 3, false));

            Assert.Equal(new[] { "BTL:W=" + Data1 }, Received("BTL:W="));
        }

        [Fact]
        public void SerialProtocol_WriteThatThrows_LeavesThePortFreeForOtherThreads()
        {
            answer = line => "";
            var link = new SerialProtocol(HostEnd, 115200);
            Assert.True(link.Connect());
            link.ForceDisconnect();

            // After this failing Write, a ReadExisting on another thread must return or throw
            // within two seconds rather than block.
            Assert.ThrowsAny<InvalidOperationException>(() => link.Write("X"));
            var reader = new Thread(() => { try { link.ReadExisting(); } catch (InvalidOperationException) { } }) { IsBackground = true };
            reader.Start();
            Assert.True(reader.Join(2000));
        }

        [Theory]
        [InlineData("1.5", 1.4f, true)]
        [InlineData("1.2", 1.5f, false)]
        public void VerifySV_ComparesSoftwareVersionWithMinimum(string version, float minimum, bool expected)
        {
            answer = line => line == "?SYS:SV" ? version : "";

            // 1.5 meets the 1.4 minimum, while 1.2 falls short of 1.5.
            Assert.Equal(expected, STM32FXBTL.VerifySV(HostEnd, minimum));
        }
    }
}
