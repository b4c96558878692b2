/*
 * Lists the connected beam profilers in shared static lists. Each instance then opens the one
 * whose resource string contains its serial number, applies fixed settings and polls scan results
 * on a thread-pool worker. GetDevices must run before Open, because Open searches the static
 * deviceInfo list that GetDevices fills. The worker refreshes the centroids, amplitude and two
 * chart series while ThreadRunning is set, sleeping 200 ms between passes. Close and Dispose clear
 * that flag and sleep 210 ms before releasing the device handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thorlabs.TLBP2.Interop;
using Thorlabs.BP2;
using SciChart.Charting.Model.DataSeries;
using System.Threading;

namespace CommsLibrary
{
    /// <summary>
    /// This is an interface to Thor labs BP209 slit/beam profiler.
    /// </summary>
    public class BP209Function : IDisposable
    {
        /// <summary>
        /// Compared against the second colon-separated field of each resource string in GetDevices.
        /// </summary>
        private const string ThorLabsVendorID = "1313";

        /// <summary>
        /// Creates a static device list of BP209s.
        /// Dictionary is keyed by the SN.
        /// The content of the dictionary is the index of the device in the deviceInfo list memeber in the class.
        /// </summary>
        public static List<bp2_device> deviceInfo = new List<bp2_device>();
        /// <summary>
        /// Maps the fourth resource-string field to that device's index in deviceInfo; only entries
        /// whose second field contains the vendor ID are added.
        /// </summary>
        public static Dictionary<string,int> deviceList = new Dictionary<string, int>();

        /// <summary>
        /// Uses a two-call pattern: a null array asks only for the count, then a sized array is
        /// filled. Both lists are cleared first, so repeat calls replace earlier results. Any
        /// exception is swallowed, leaving whatever entries were added up to that point.
        /// </summary>
        public static void GetDevices()
        {
            deviceList.Clear();
            deviceInfo.Clear();

            try
            {
                // get count
                TLBP2 dummy = new TLBP2((IntPtr)0);
                if (dummy != null)
                {
                    uint count;
                    if (dummy.get_connected_devices(null, out count) == 0 && count > 0)
                    {
                        bp2_device[] devices = new bp2_device[count];

                        // get devices
                        if (dummy.get_connected_devices(devices, out count) == 0 && count > 0)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                // add to list
                                deviceInfo.Add(devices[i]);
                                // deviceInfo[i] lines up with devices[i] because the list was
                                // cleared above. Splitting on ':' with RemoveEmptyEntries
                                // collapses "::" separators, so "A::B::C::D" yields A, B, C, D: B
                                // is checked for the vendor ID and D becomes the key. A repeated
                                // key makes Add throw, which the outer catch swallows, ending
                                // enumeration there.
                                string[] devSplit = deviceInfo[i].ResourceString.Split(new char[] { ':', ':' }, StringSplitOptions.RemoveEmptyEntries);
                                if (devSplit[1].Contains(ThorLabsVendorID))
                                {
                                    deviceList.Add(devSplit[3], i);
                                }
                            }
                        }
                        else
                        {
                            dummy.Dispose();
                            dummy = null;
                        }
                    }
                    else
                    {
                        dummy.Dispose();
                        dummy = null;
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Counts constructions across all instances; each instance stores the value it got, 1, 2,
        /// 3 and so on.
        /// </summary>
        private static int globalInstance = 0;
        private TLBP2 bp2Device;
        /// <summary>
        /// Read by ScanThread at the top of each pass. It is set only in Open, and cleared by
        /// Close, Dispose and a scan failure.
        /// </summary>
        private bool ThreadRunning;
        private string deviceName;
        /// <summary>
        /// These three values are written by the worker thread after each successful scan and keep
        /// their last values when a scan returns nonzero.
        /// </summary>
        public float XCentroid;
        public float YCentroid;
        public float Intensity;
        /// <summary>
        /// Created anew on each successful entry into the device search in Open, then cleared and
        /// refilled by the worker on each successful scan.
        /// </summary>
        public XyDataSeries<double, double> boundXSlitdata;
        public XyDataSeries<double, double> boundYSlitdata;
        /// <summary>
        /// Connected is false when no device matched or a scan failed. IsOpen is true only after
        /// every setup call succeeded.
        /// </summary>
        public bool Connected, IsOpen;
        private int instance;

        public delegate void ConnectedChangedSignature(object sender, EventArgs args);
        public event ConnectedChangedSignature ConnectedChanged;

        public delegate void IsOpenChangedSignature(object sender, EventArgs args);
        public event IsOpenChangedSignature IsOpenChanged;

        public BP209Function(string deviceSN)
        {
            deviceName = deviceSN;
            BP209Function.globalInstance++;
            instance = BP209Function.globalInstance;
        }

        /// <summary>
        /// The finalizer runs the same Dispose path, including its sleeps.
        /// </summary>
        ~BP209Function()
        {
            this.Dispose();
        }

        /// <summary>
        /// Unlike Close, this releases the handle whether or not IsOpen is set, then waits one
        /// second before dropping the reference.
        /// </summary>
        public void Dispose()
        {
            ThreadRunning = false;
            // 210 ms is longer than the worker's 200 ms pause, giving the loop time to see the
            // cleared flag before the handle is disposed.
            Thread.Sleep(210);

            if(bp2Device != null)
            {
                bp2Device.Dispose();
                Thread.Sleep(1000);
                bp2Device = null;
                IsOpen = false;
                if (IsOpenChanged != null) IsOpenChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Opens the current device
        /// </summary>
        public void Open()
        {
            // A second Open on an already open instance does nothing.
            if (!IsOpen)
            {
                if (deviceInfo.Count > 0)
                {
                    // setup datagrids
                    boundXSlitdata = new XyDataSeries<double, double>();
                    boundXSlitdata.AcceptsUnsortedData = true;
                    boundYSlitdata = new XyDataSeries<double, double>();
                    boundYSlitdata.AcceptsUnsortedData = true;

                    // find requested device
                    foreach (bp2_device device in deviceInfo)
                    {
                        // Substring match on the serial. Every non-matching entry before the match
                        // calls Close, which sleeps 210 ms even though nothing is open yet.
                        if (device.ResourceString.Contains(deviceName))
                        {
                            try
                            {
                                bp2Device = new TLBP2(device.ResourceString, false, true);
                            }
                            catch
                            {
                                Connected = false;
                                Close();
                            }

                            // Null here means the constructor above threw.
                            if (bp2Device != null)
                            {
                                try
                                {
                                    ushort sampleCount;
                                    double sampleResolution;
                                    double checkSpeed = 0;
                                    int cnt = 0;

                                    // Default settings
                                    bp2Device.set_drum_speed_ex(10, out sampleCount, out sampleResolution);
                                    // Polls up to 20 times at 100 ms, about two seconds, and the
                                    // reported speed is truncated before comparing: 9.97 becomes 9
                                    // and keeps waiting, while 10.4 passes. If 10 is never reached
                                    // the loop ends silently and setup continues. Errors other
                                    // than the timeout code go to the outer catch.
                                    while ((int)checkSpeed != 10 && cnt < 20)
                                    {
                                        try
                                        {
                                            bp2Device.get_drum_speed(out checkSpeed);

                                        }
                                        catch (System.Runtime.InteropServices.ExternalException exc)
                                        {
                                            //if it is timeout error (-1074001659), do nothing
                                            if (exc.ErrorCode != -1074001659)
                                                throw exc;
                                        }
                                        System.Threading.Thread.Sleep(100);
                                        cnt++;
                                    }
                                    bp2Device.set_position_correction(true);
                                    Thread.Sleep(100);
                                    bp2Device.set_auto_gain(true);
                                    Thread.Sleep(100);
                                    bp2Device.set_speed_correction(true);
                                    Thread.Sleep(100);

                                    bp2Device.set_reference_position((byte)0, (byte)4, 100);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position((byte)1, (byte)4, -100);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position((byte)2, (byte)4, 100);
                                    Thread.Sleep(100);
                                    bp2Device.set_reference_position((byte)3, (byte)4, -100);

                                    // The flag is set before the worker is queued, so the worker's
                                    // first loop check passes.
                                    ThreadRunning = true;
                                    ThreadPool.QueueUserWorkItem(new WaitCallback(ScanThread));

                                    // No event is raised on success; listeners must read IsOpen.
                                    Connected = true;
                                    IsOpen = true;
                                }
                                catch
                                {
                                    // Setup failure leaves Connected true but IsOpen false. This
                                    // separates a device that was constructed but failed
                                    // configuration from an absent one. The worker is not started
                                    // because queuing comes last in the try block.
                                    Connected = true;
                                    IsOpen = false;
                                    // Close only releases an open device, so the half-set-up one is released here.
                                    bp2Device.Dispose();
                                    bp2Device = null;
                                }
                            }
                            else
                            {
                                Connected = false;
                                Close();
                            }
                            // Only the first matching entry is opened.
                            break;
                        }
                        else
                        {
                            Connected = false;
                            Close();
                        }
                    }
                }
                else
                {
                    Connected = false;
                    Close();
                }
            }
        }

        /// <summary>
        /// Attempts to close the connection.
        /// </summary>
        public void Close()
        {
            // The handle is released only when IsOpen is set; a non-null handle on an instance
            // that is not open stays in place.
            ThreadRunning = false;
            Thread.Sleep(210);

            if (bp2Device!=null)
            {
                if (IsOpen)
                {
                    bp2Device.Dispose();
                    Thread.Sleep(1000);
                    bp2Device = null;
                    IsOpen = false;
                    if (IsOpenChanged != null) IsOpenChanged(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Handles the scanning thread
        /// </summary>
        /// <param name="stateInfo"></param>
        private void ScanThread(Object stateInfo)
        {
            Thread.CurrentThread.Name = "ThorBP209ScanThread";

            // Reused each pass. Index 0 feeds the X values and X series, and index 1 feeds the Y
            // centroid and Y series.
            bp2_slit_data[] slitData = new bp2_slit_data[4];
            bp2_calculations[] calculationData = new bp2_calculations[4];

            while (ThreadRunning)
            {
                double power;
                float powerWindowSaturation;

                int i = 0;
                if (bp2Device != null)
                {
                    try
                    {
                        // A nonzero return skips the update for this pass, and the loop simply
                        // tries again after the pause.
                        if (bp2Device.get_slit_scan_data(slitData, calculationData, out power, out powerWindowSaturation, null) == 0)
                        {
                            XCentroid = calculationData[0].CentroidPos;
                            YCentroid = calculationData[1].CentroidPos;
                            Intensity = calculationData[0].GaussianFitAmplitude;

                            boundXSlitdata.Clear();
                            // Only the first SlitSampleCount entries are valid, so the loop stops
                            // there rather than at the array length.
                            for (i = 0; i < slitData[0].SlitSampleCount; i++)
                            {
                                boundXSlitdata.Append(slitData[0].SlitSamplesPositions[i],
                                    slitData[0].SlitSamplesIntensities[i]);
                            }

                            // Take trims the unused tail before conversion to double. For example,
                            // a count of 3 keeps only the first three positions and intensities,
                            // which are then appended in one call.
                            List<double> pos = slitData[1].SlitSamplesPositions.Take((int)slitData[1].SlitSampleCount).ToList().ConvertAll(x => (double)x);
                            List<double> intens = slitData[1].SlitSamplesIntensities.Take((int)slitData[1].SlitSampleCount).ToList().ConvertAll(x => (double)x);

                            boundYSlitdata.Clear();
                            boundYSlitdata.Append(pos, intens);

                        }
                    }
                    catch(Exception)
                    {
                        // Any exception ends polling: ConnectedChanged fires, then Close disposes
                        // the device and fires IsOpenChanged. Both events are raised on this pool
                        // thread, so subscribers that touch UI must marshal back themselves.
                        Connected = false;
                        if (ConnectedChanged != null) ConnectedChanged(this, new EventArgs());
                        ThreadRunning = false;
                        Close();

                    }
                }
                // The pause also runs after an error, and it is why Close and Dispose wait 210 ms.
                Thread.Sleep(200);
            }
        }
    }
}
