using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Threading;
using CommsLibrary;
using LaserSimulator;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The laser links over a socat pty pair: the link under test on one end, the stand-in laser
    /// (or a plain port) on the other.
    /// </summary>
    public class LaserLinkTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory, socat
        /// process and pty pair.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "laserlink-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private SimulatedLaser laser;
        private readonly List<IDisposable> toClose = new List<IDisposable>();
        private string LinkEnd => Path.Combine(dir, "A");
        private string FarEnd => Path.Combine(dir, "B");

        public LaserLinkTests()
        {
            Directory.CreateDirectory(dir);
            // raw,echo=0 makes each end pass bytes unchanged and not send them back, so any echo a
            // link sees comes from the far end and not from the pty.
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={LinkEnd} pty,raw,echo=0,link={FarEnd}") { UseShellExecute = false });
            Stopwatch sw = Stopwatch.StartNew();
            // Polls for up to five seconds until socat has created both links, before any test
            // uses them.
            while (!(File.Exists(LinkEnd) && File.Exists(FarEnd)) && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            Assert.True(File.Exists(LinkEnd) && File.Exists(FarEnd), "socat pty pair did not appear");
        }

        public void Dispose()
        {
            foreach (IDisposable d in toClose)
                d.Dispose();
            laser?.Dispose();
            // Killing socat removes the pty pair. The HasExited check skips Kill when the
            // heartbeat test has already ended the process.
            if (!socat.HasExited)
                socat.Kill();
            socat.WaitForExit(2000);
            socat.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The link is registered only after Open returns, so an Open that throws leaves nothing to
        /// close. Events are added under a lock because the heartbeat test reads the list under the
        /// same lock while it waits.
        /// </summary>
        private T OpenLink<T>(Dictionary<string, string> table, List<bool> events = null) where T : GenericConnectionClass, new()
        {
            laser = new SimulatedLaser(FarEnd, "AXON>", table);
            laser.Start();
            T link = new T();
            link.PortName = LinkEnd;
            if (events != null)
                link.ConnectionEvent += (s, e) => { lock (events) events.Add(e.State); };
            link.Open();
            toClose.Add(new Closer(link));
            return link;
        }

        private sealed class Closer : IDisposable
        {
            private readonly GenericConnectionClass link;
            public Closer(GenericConnectionClass l) { link = l; }
            public void Dispose() { link.UseHeartbeat = false; link.Close(); }
        }

        /// <summary>
        /// Checks the condition once more after the loop, so a condition that becomes true right at
        /// the deadline still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < ms)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void LaserLink_OpenWithNoPromptAnswered_StaysClosedAndRaisesNothing()
        {
            // Nothing runs on the far end, so the prompt never arrives; Open is expected to leave
            // the link closed and raise no ConnectionEvent.
            List<bool> events = new List<bool>();
            GenericConnectionClass link = new GenericConnectionClass { PortName = LinkEnd };
            link.ConnectionEvent += (s, e) => events.Add(e.State);

            link.Open();

            Assert.False(link.Connected);
            Assert.False(link.IsOpen);
            Assert.False(link.SendCommand("SKEY=1"));
            Assert.Empty(events);
        }

        [Fact]
        public void LaserLink_CommandThenQuery_RoundTripsValuesInInvariantCulture()
        {
            GenericConnectionClass link = OpenLink<GenericConnectionClass>(new Dictionary<string, string> { { "POWER", "1.25" }, { "STATE", "Laser On" } });
            CultureInfo saved = CultureInfo.CurrentCulture;
            // Under de-DE the comma is the decimal separator, so reading 1.25 in the current
            // culture would not give 1.25; the values must be read in the invariant culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(link.SendCommand("SKEY=1"));
                Assert.Equal(1, link.GetInt("?SKEY"));
                Assert.Equal(1.25f, link.GetFloat("?POWER"));
                Assert.Equal("Laser On", link.GetString("?STATE"));
                // A key the laser does not answer gives no value, and the number getters fail.
                Assert.False(link.GetParam("?NOSUCH", out int missing));
                Assert.Equal(0, link.GetInt("?NOSUCH"));
            }
            finally
            {
                CultureInfo.CurrentCulture = saved;
            }
        }

        [Fact]
        public void LaserLink_Echo_DroppedOnlyWhenExpectedAndPresent()
        {
            ChameleonPort link = OpenLink<ChameleonPort>(new Dictionary<string, string> { { "SKEY", "1" } });

            // When the echo is expected, as it is by default, the echoed command line is dropped
            // and only the answer remains.
            Assert.True(link.Transaction("?SKEY", out string reply));
            Assert.Equal("1", reply);

            link.expectEcho = false;
            Assert.True(link.Transaction("?SKEY", out reply));
            Assert.Equal("?SKEY\r\n1", reply);

            // The line after ACCESS= is not echoed: even with the echo expected, the answer stays.
            link.expectEcho = true;
            Assert.True(link.Transaction("ACCESS=SERVICE", out reply));
            Assert.Equal("", reply);
            Assert.True(link.Transaction("?SKEY", out reply));
            Assert.Equal("1", reply);
        }

        [Fact]
        public void LaserLink_ImageReply_SplitsIntoEntriesWithAndWithoutRange()
        {
            string image = "?SV=1.2.3\r\nPMAX=12.50 [0.00;100.00]\r\nSS:ANGLE:50.00=7\r\nno value here";
            GenericConnectionClass link = OpenLink<GenericConnectionClass>(new Dictionary<string, string> { { "IMAGE", image } });

            // The last line has no '=' and yields no entry. A query line is keyed without its '=',
            // while a setting line keeps it, and a bracketed range after the value goes into
            // Range.
            Assert.True(link.GetParam("?IMAGE", out Dictionary<string, GenericConnectionClass.ParamLineSplit> entries));

            // The keys come back in the order of the reply's lines.
            Assert.Equal(new[] { "?SV", "PMAX=", "SS:ANGLE:50.00=" }, entries.Keys);
            Assert.Equal("1.2.3", entries["?SV"].ActualValue);
            Assert.Equal("", entries["?SV"].Range);
            Assert.Equal("12.50", entries["PMAX="].ActualValue);
            Assert.Equal("[0.00;100.00]", entries["PMAX="].Range);
            Assert.Equal("7", entries["SS:ANGLE:50.00="].ActualValue);
            Assert.Equal("", entries["SS:ANGLE:50.00="].Range);
        }

        [Fact]
        public void LaserLink_OpenThenClose_RaisesConnectedThenDisconnectedEvent()
        {
            List<bool> events = new List<bool>();
            GenericConnectionClass link = OpenLink<GenericConnectionClass>(new Dictionary<string, string>(), events);
            Assert.True(link.Connected);
            Assert.Equal("AXON>", link.PromptText);

            link.Close();

            Assert.False(link.Connected);
            // Exactly one connected event from Open and one disconnected event from Close are
            // expected.
            Assert.Equal(new[] { true, false }, events);
        }

        [Fact]
        public void LaserLink_LostFarEnd_HeartbeatRaisesDisconnectedEvent()
        {
            List<bool> events = new List<bool>();
            GenericConnectionClass link = OpenLink<GenericConnectionClass>(new Dictionary<string, string>(), events);
            link.UseHeartbeat = true;

            // Killing socat removes the far end, which only the heartbeat can notice; it must
            // report the loss within eight seconds.
            socat.Kill();
            socat.WaitForExit(2000);

            Assert.True(WaitFor(() => { lock (events) return events.Count == 2; }, 8000), "no disconnection event");
            Assert.Equal(new[] { true, false }, events);
            Assert.False(link.Connected);
        }

        [Fact]
        public void LaserLink_AOMDevice_WritesCommandLines()
        {
            using SerialPort far = new SerialPort(FarEnd) { NewLine = "\r", ReadTimeout = 2000 };
            // A plain serial port stands in for the AOM. With NewLine set to \r, ReadLine returns
            // each command as sent, so each command must arrive ending in a carriage return.
            far.Open();
            AOMDevice aom = new AOMDevice { PortName = LinkEnd };
            // The AOM opens without any prompt from the far end, unlike the laser links.
            aom.Open();
            try
            {
                Assert.True(aom.IsOpen);
                Assert.True(aom.SendCommand("L1F80.000D12.50"));
                Assert.True(aom.SendCommand("O1"));
                Assert.Equal("L1F80.000D12.50", far.ReadLine());
                Assert.Equal("O1", far.ReadLine());
            }
            finally
            {
                aom.Close();
            }
            // After Close, sending is expected to return false rather than throw.
            Assert.False(aom.SendCommand("O0"));
        }
    }
}
