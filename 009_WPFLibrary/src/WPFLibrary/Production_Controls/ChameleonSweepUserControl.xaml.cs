/*
 * Runs three background jobs against a ChameleonPort, each started and stopped by a button: a
 * record loop that polls every profile parameter and appends timed CSV rows, a sweep loop that
 * moves the wavelength back and forth between two limits, and a data run that steps the wavelength
 * from the lowest limit up, waits for the device to settle, and writes one CSV row per step
 * followed by a footer of serial numbers. The Recording, Sweeping and DataRunning properties
 * double as stop flags that the worker loops poll. The matching RunningState fields let the click
 * handlers wait until an earlier worker has left its loop. Property setters raise PropertyChanged
 * for the XAML bindings, and some of them also write to the event log and save the profile.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Timers;
using WPFLibrary.Profiles;
using WPFLibrary.Validators;
using CommsLibrary;
using System.Linq;
using UserControl = System.Windows.Controls.UserControl;
using Cursors = System.Windows.Input.Cursors;


namespace WPFLibrary.Production_Controls
{
    /// <summary>
    /// Interaction logic for chameleonsweepusercontrol.xaml
    /// </summary>
    public partial class ChameleonSweepUserControl : UserControl, INotifyPropertyChanged
    {

        #region Class constructor and member variables

        /// <summary>
        /// Shared by all three jobs; each start button fills it from Devices.DeviceArray only if it
        /// is still null.
        /// </summary>
        public ChameleonPort port = null;

        public ChameleonSweepUserControl()
        {
            InitializeComponent();
            // Makes the XAML bind to this control's own properties, whose setters raise
            // PropertyChanged.
            this.DataContext = this;
            theEventLog.Source = "CoherentGALBENOREventSource";

            try
            {
                // The process id is passed as the event id in every WriteEntry call, and
                // WriteEntry accepts only ids from 0 to 65535. An id outside that range, or a
                // SecurityException, turns logging off through eventLogOK, which every later write
                // checks.
                Process currentProcess = Process.GetCurrentProcess();
                if (currentProcess.Id > 0 && currentProcess.Id < 65535)
                    theEventLog.WriteEntry("DataRun Tab Instantiated.", EventLogEntryType.Information, currentProcess.Id);
                else
                    eventLogOK = false;
            }
            catch (System.Security.SecurityException)
            {
                eventLogOK = false;
            }
        }

        /// <summary>
        /// Its Parameters list sets the record file's columns, and its file paths are saved
        /// whenever Recording or DataRunning is assigned.
        /// </summary>
        public WPFLibrary.Profiles.ChameleonProfile prof = new WPFLibrary.Profiles.ChameleonProfile();

        private string currentIRMeterReading = string.Empty;
        private bool oPOMeterSelected = false;
        private bool iRMeterSelected = false;
        private bool spectrometerSelected = false;

        private EventLog theEventLog = new EventLog();
        private bool eventLogOK = true;
        private string MRUSerialNumber = string.Empty;
        private string PSUSerialNumber = string.Empty;
        private string ChillerSerialNumber = string.Empty;
        private string IRPowerReading = string.Empty;


        #endregion

        #region DataRun and Record Threads

        /// <summary>
        /// Set by tmr_Elapsed on a timer thread and read by the settle-wait loop in DataRunThread.
        /// </summary>
        private bool timerExpired = false;
        /// <summary>
        /// Shared by the sweep and data-run loops; the start handlers or DataRunThread set it
        /// before stepping begins.
        /// </summary>
        private int CurrentWavelength;
        /// <summary>
        /// True while RecordThread is between its first and last line. Record_Button_Click and
        /// DataRun_Button_Click spin on it so a new record thread is never queued while the old one
        /// is still writing.
        /// </summary>
        private bool RecordThreadRunningState;
        private bool SweepThreadRunningState;

        /// <summary>
        /// Runs on a thread-pool thread and writes one row per recordInterval seconds until
        /// Recording turns false.
        /// </summary>
        private void RecordThread(object stateInfo)
        {
            Thread.CurrentThread.Name = "SweepRecordThread";

            RecordThreadRunningState = true;

            // The name only has to be non-empty and contain ".csv" somewhere; anything else shows
            // a prompt and clears Recording.
            if (CurrentRecordFile != "" && CurrentRecordFile.Contains(".csv"))
            {
                Thread.Sleep(50);

                string toWrite = string.Empty;

                StreamWriter wr = null;
                try
                {
                    // This StreamWriter constructor overwrites an existing file instead of
                    // appending to it.
                    wr = new StreamWriter(CurrentRecordFile);
                }
                catch (Exception exc)
                {
                    System.Windows.MessageBox.Show("Could not write to file. System returned this error message:\r\n\r\n" + exc.Message, "Save data to file");
                    if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Could not write to file.\r\nFile:" + this.CurrentRecordFile, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                    // Clearing Recording here skips the loop below, so nothing is written and wr
                    // stays null.
                    this.Recording = false;
                }

                // Write the header section
                toWrite += "Product: Discovery\r\n";
                toWrite += "Time,";
                // Header columns follow prof.Parameters order, which is the same order
                // PopulateProfileLineString uses for each row.
                foreach (ParameterData data in prof.Parameters)
                {
                    toWrite += data.FunctionPrefix + data.Name + ",";
                }
                toWrite += "\r\n\r\n";

                while (this.Recording)
                {
                    // The timestamp is day-first, e.g. "31/01/2024 14:05:09".
                    toWrite += DateTime.Now.ToString("dd/MM/yyyy") + " " + DateTime.Now.ToString("HH:mm:ss") + ",";

                    DateTime timeStamp = DateTime.Now;

                    // Besides building the row, this call stores each parameter's new Text and
                    // TimeStamp, so the event below receives the updated list.
                    toWrite += PopulateProfileLineString();

                    toWrite += "\r\n";

                    // Subscribers are called on this worker thread, once per row, with the same
                    // list object the profile holds.
                    if (newDataEvent != null)
                    {
                        newDataEvent(timeStamp, prof.Parameters);
                    }

                    try
                    {
                        // On the first pass toWrite still holds the header, so the header and the
                        // first row go out together. Flushing after every row keeps the file up to
                        // date while recording continues.
                        wr.Write(toWrite);
                        wr.Flush();
                    }
                    catch (IOException exc)
                    {
                        System.Windows.MessageBox.Show("Could not write to file. System returned this error message:\r\n\r\n" + exc.Message, "Save data to file");
                        if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Could not write to file.\r\nFile:" + this.CurrentRecordFile, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                        wr.Close();
                        this.Recording = false;
                    }

                    toWrite = string.Empty;

                    // Pacing example: with recordInterval 10 and a pass that took 300 ms, the
                    // thread sleeps 9700 ms. If a pass takes longer than the interval, it does not
                    // sleep at all.
                    TimeSpan loopTime = DateTime.Now - timeStamp;
                    if ((int)loopTime.TotalMilliseconds <= recordInterval * 1000)
                        Thread.Sleep(recordInterval * 1000 - (int)loopTime.TotalMilliseconds);
                }

                if (wr != null) wr.Close();
            }
            else
            {
                System.Windows.MessageBox.Show("Please specify a filename");
                this.Recording = false;
            }

            // Clearing this releases any click handler that is waiting to start a new record
            // thread.
            RecordThreadRunningState = false;
        }

        /// <summary>
        /// Moves CurrentWavelength up and down between sweepMin and sweepMax one step per
        /// sweepInterval seconds. With min 700, max 720 and step 10, it sends 710 and 720. Then 730
        /// exceeds max, so that pass only flips direction and sends nothing. It then sends 720, 710
        /// and 700, and 690 flips direction again. Because the value is reset to sweepMin before
        /// start, the first command sent is min plus one step.
        /// </summary>
        private void SweepThread(object stateInfo)
        {
            Thread.CurrentThread.Name = "SweepThread";

            SweepThreadRunningState = true;
            bool increasingWavelength = true;

            while (this.Sweeping)
            {
                if (increasingWavelength)
                {
                    CurrentWavelength += sweepSteps;
                    if (CurrentWavelength <= sweepMax)
                    {
                        port.SendCommand("VW=" + CurrentWavelength.ToString());
                    }
                    else increasingWavelength = false;
                }
                else
                {
                    CurrentWavelength -= sweepSteps;
                    if (CurrentWavelength >= sweepMin)
                    {
                        port.SendCommand("VW=" + CurrentWavelength.ToString());
                    }
                    else increasingWavelength = true;
                }
                // A stop request is noticed only after this sleep, so stopping can take up to
                // sweepInterval seconds.
                Thread.Sleep(sweepInterval * 1000);
            }

            SweepThreadRunningState = false;
        }

        /// <summary>
        /// Steps the wavelength from WavelengthMin to WavelengthMax. At each point it waits for the
        /// "?TS" status to reach 0, or for 30 s to pass, then waits another 10 s, reads the
        /// internal values and writes a row. After the loop it appends a footer.
        /// </summary>
        private void DataRunThread(object stateInfo)
        {

            Thread.CurrentThread.Name = "SweepDataRunThread";

            int state = 0;
            float tempparam;
            string toWrite = string.Empty;

            string nextParam = string.Empty;

            StreamWriter wr = null;

            // These assignments override whatever the user entered, and the setters push the new
            // values to the bound controls.
            CurrentWavelength = WavelengthLimitValidationRule.WavelengthMin;
            SweepMax = WavelengthLimitValidationRule.WavelengthMax.ToString();
            SweepSteps = "10";
            RecordInterval = "1";

            // Uses the same filename check as RecordThread.
            if (CurrentDataRunFile != "" && CurrentDataRunFile.Contains(".csv"))
            {
                Thread.Sleep(50);

                try
                {
                    wr = new StreamWriter(CurrentDataRunFile);
                }
                catch (Exception exc)
                {
                    System.Windows.MessageBox.Show("Could not open file. System returned this error message:\r\n\r\n" + exc.Message, "Save data to file");
                    if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Could not write to file.\r\nFile:" + CurrentDataRunFile, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                    // Returning here means no header and no footer are written.
                    this.DataRunning = false;
                    return;
                }

                // Write the header section
                toWrite += "Product: Discovery\r\n";
                // The header names a Time column plus six data columns.
                toWrite += "Time,Wavelength,Measured Wavelength,Internal Variable Output Power,Internal Fixed Output Power,Measured Variable Output Power,Measured Fixed Output Power";
                toWrite += "\r\n";

                #region timer

                // Bounds the settle wait at 30 s. The Elapsed handler only raises a flag, so extra
                // firings before Stop do no harm.
                System.Timers.Timer tmr = new System.Timers.Timer();
                tmr.Interval = 30000;
                tmr.Elapsed += new ElapsedEventHandler(tmr_Elapsed);

                #endregion

                while (this.DataRunning)
                {
                    // Example with min 700, max 730 and step 10: rows are written for 700, 710,
                    // 720 and 730. At 740 this test fails and DataRunning is cleared, which ends
                    // the loop.
                    if (CurrentWavelength <= sweepMax)
                    {
                        port.SendCommand("VW=" + CurrentWavelength.ToString());

                        this.timerExpired = false;
                        tmr.Start();

                        // Starting at 1 forces at least one "?TS" poll. The poll then repeats
                        // every 200 ms until it reads 0, the timer fires, or the run is aborted.
                        state = 1;
                        while (state != 0 && !this.timerExpired)
                        {
                            port.GetParam("?TS", out state);
                            Thread.Sleep(200);
                            if (!this.DataRunning)
                            {
                                break;
                            }
                        }
                        tmr.Stop();
                        // A fixed 10 s pause after the status wait, before reading values.
                        if (this.DataRunning) //skip when aborting datarun
                            Thread.Sleep(10000);


                        // add internal parameters in the csv
                        if (port != null && port.Connected)
                        {
                            port.GetParam("?P1", out tempparam);
                            CurrentInternalFixedPower = tempparam.ToString("F0");
                            port.GetParam("?UF", out tempparam);
                            CurrentInternalVariablePower = tempparam.ToString("F0");
                            port.GetParam("?VW", out tempparam);
                            CurrentInternalWavelength = tempparam.ToString("F0");
                        }

                        toWrite += DateTime.Now.ToString("dd/MM/yyyy") + " " + DateTime.Now.ToString("HH:mm:ss") + ",";

                        // A point whose wait timed out is written as zeros instead of readings.
                        toWrite += PopulateLineString(this.timerExpired);

                        toWrite += "\r\n";


                        try
                        {
                            // There is no flush here, so rows sit in the writer's buffer until
                            // Close.
                            wr.Write(toWrite);
                        }
                        catch (IOException exc)
                        {
                            System.Windows.MessageBox.Show("Could not write to file. System returned this error message:\r\n\r\n" + exc.Message, "Save data to file");
                            if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Could not write to file.\r\nFile:" + CurrentDataRunFile, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                            wr.Close();
                            this.DataRunning = false;
                        }
                        toWrite = string.Empty;
                    }
                    else this.DataRunning = false;
                    CurrentWavelength += sweepSteps;
                }
                // The footer follows three blank lines. It holds three values queried from the
                // port, then the serial numbers and the IR reading typed into the dialog.
                toWrite += "\r\n\r\n\r\n";
                port.GetParam("?SN", out nextParam);
                toWrite += "System Serial Number:," + nextParam + "\r\n";
                port.GetParam("?HH", out nextParam);
                toWrite += "System Head Hours:," + nextParam + "\r\n";
                port.GetParam("?SV", out nextParam);
                toWrite += "System Software Version:," + nextParam + "\r\n";

                toWrite += "MRU Serial Number:," + MRUSerialNumber + "\r\n";
                toWrite += "PSU Serial Number:," + PSUSerialNumber + "\r\n";
                toWrite += "Chiller Serial Number:," + ChillerSerialNumber + "\r\n";
                toWrite += "IR Powermeter reading:," + IRPowerReading + "\r\n";

                try
                {
                    wr.Write(toWrite);

                }
                catch (IOException exc)
                {
                    System.Windows.MessageBox.Show("Could not write to file. System returned this error message:\r\n\r\n" + exc.Message, "Save data to file");
                    if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Could not write to file.\r\nFile:" + CurrentDataRunFile, EventLogEntryType.Warning, Process.GetCurrentProcess().Id);
                    wr.Close();
                    this.DataRunning = false;
                }
                catch (ObjectDisposedException)
                {
                    // The writer was already closed after a failed line write; the footer is skipped.
                }

                // Assigning DataRunning here runs the setter's log entry, event,
                // RecordingAvailable update and profile save, even when the loop ended on its own
                // after passing sweepMax.
                wr.Close();
                this.DataRunning = false;
            }
            else
            {
                System.Windows.MessageBox.Show("Please specify a filename");
                this.DataRunning = false;
            }
        }

        /// <summary>
        /// Runs on a pool thread; it only sets the flag that the DataRunThread wait loop checks.
        /// </summary>
        private void tmr_Elapsed(object sender, EventArgs e)
        {
            this.timerExpired = true;
        }

        #endregion


        #region properties


        public string CurrentIRMeterReading
        {
            get { return currentIRMeterReading; }
            set { currentIRMeterReading = value; }
        }

        public bool OPOMeterSelected
        {
            get { return oPOMeterSelected; }
            set { oPOMeterSelected = value; }
        }

        public bool IRMeterSelected
        {
            get { return iRMeterSelected; }
            set { iRMeterSelected = value; }
        }

        public bool SpectrometerSelected
        {
            get { return spectrometerSelected; }
            set { spectrometerSelected = value; }
        }

        private bool dataRunning = false;
        /// <summary>
        /// dataRunning must be assigned before RecordingAvailable, because that setter reads it.
        /// When a run stops, !value is true and recording becomes available again. If the order
        /// were swapped, the old true value would force it to false.
        /// </summary>
        public bool DataRunning
        {
            get { return dataRunning; }
            set
            {
                dataRunning = value;
                RecordingAvailable = !value;
                OnPropertyChanged(new PropertyChangedEventArgs("DataRunning"));
                if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. DataRun " + (dataRunning ? "Started." : "Stopped."), EventLogEntryType.Information, Process.GetCurrentProcess().Id);

                if (DataRunningEvent != null)
                {
                    DataRunningEvent(this, new DataRunEventArgs(value));
                }

                // Every assignment, start or stop, saves the current data-run path into the
                // profile.
                prof.ProductionFilePath = this.CurrentDataRunFile;
                prof.SerializeProfile();

            }
        }


        /// <summary>
        /// Raised on every DataRunning assignment, on whichever thread made it, including the
        /// worker thread when a run ends.
        /// </summary>
        public event DataRunningSignature DataRunningEvent;

        /// <summary>
        /// Carries the new DataRunning value to DataRunningEvent handlers.
        /// </summary>
        public class DataRunEventArgs : EventArgs
        {
            private bool dataRunning = false;

            public DataRunEventArgs(bool running)
            {
                this.DataRunning = running;
            }

            public bool DataRunning
            {
                get { return dataRunning; }
                set { dataRunning = value; }
            }

        }

        public delegate void DataRunningSignature(object sender, DataRunEventArgs args);

        /// <summary>
        /// Raised by RecordThread once per row, after the parameter values have been refreshed.
        /// </summary>
        public event NewDataDelegate newDataEvent;

        public delegate void NewDataDelegate(DateTime stamp, List<ParameterData> paramsList);

        private bool recording = false;
        /// <summary>
        /// RecordingOrSweeping stays true while either job is on. For example, stopping recording
        /// during a sweep leaves it true until the sweep also stops.
        /// </summary>
        public bool Recording
        {
            get { return recording; }
            set
            {
                recording = value;

                if (value == true)
                {
                    this.RecordingOrSweeping = true;
                }
                else
                {
                    if (sweeping == false) this.RecordingOrSweeping = false;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("Recording"));
                if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Recording " + (recording ? "Started." : "Stopped."), EventLogEntryType.Information, Process.GetCurrentProcess().Id);

                // Saves the record path into the profile on each start or stop.
                prof.RecordFilePath = this.CurrentRecordFile;
                prof.SerializeProfile();
            }
        }


        private bool sweeping = false;
        /// <summary>
        /// Mirrors Recording for the RecordingOrSweeping flag, but does not save the profile.
        /// </summary>
        public bool Sweeping
        {
            get { return sweeping; }
            set
            {
                sweeping = value;

                if (value == true)
                {
                    this.RecordingOrSweeping = true;
                }
                else
                {
                    if (recording == false) this.RecordingOrSweeping = false;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("Sweeping"));
                if (eventLogOK) theEventLog.WriteEntry("DataRun Tab. Sweeping " + (sweeping ? "Started." : "Stopped."), EventLogEntryType.Information, Process.GetCurrentProcess().Id);
            }
        }

        private bool recordingOrSweeping = false;
        public bool RecordingOrSweeping
        {
            get { return recordingOrSweeping; }
            set
            {
                recordingOrSweeping = value;
                OnPropertyChanged(new PropertyChangedEventArgs("RecordingOrSweeping"));
            }
        }

        private int recordInterval = 10;
        /// <summary>
        /// Stored as whole seconds and exposed as a string for binding. Convert.ToInt32 throws on
        /// non-numeric or out-of-range text and turns null into 0. A value of 0 makes RecordThread
        /// write rows back to back.
        /// </summary>
        public string RecordInterval
        {
            get { return recordInterval.ToString(); }
            set
            {
                recordInterval = Convert.ToInt32(value);
                OnPropertyChanged(new PropertyChangedEventArgs("RecordInterval"));
            }
        }

        /// <summary>
        /// Starts at the validation rule's lower wavelength limit; the sweep's lower turning point.
        /// </summary>
        private int sweepMin = WavelengthLimitValidationRule.WavelengthMin;
        public string SweepMin
        {
            get { return sweepMin.ToString(); }
            set
            {
                sweepMin = Convert.ToInt32(value);
                OnPropertyChanged(new PropertyChangedEventArgs("SweepMin"));
            }
        }

        private int sweepMax = WavelengthLimitValidationRule.WavelengthMax;
        public string SweepMax
        {
            get { return sweepMax.ToString(); }
            set
            {
                sweepMax = Convert.ToInt32(value);
                OnPropertyChanged(new PropertyChangedEventArgs("SweepMax"));
            }
        }

        /// <summary>
        /// Wavelength change per step for both the sweep and the data run.
        /// </summary>
        private int sweepSteps = 10;
        public string SweepSteps
        {
            get { return sweepSteps.ToString(); }
            set
            {
                sweepSteps = Convert.ToInt32(value);
                OnPropertyChanged(new PropertyChangedEventArgs("SweepSteps"));
            }
        }

        /// <summary>
        /// Seconds between sweep steps.
        /// </summary>
        private int sweepInterval = 10;
        public string SweepInterval
        {
            get { return sweepInterval.ToString(); }
            set
            {
                sweepInterval = Convert.ToInt32(value);
                OnPropertyChanged(new PropertyChangedEventArgs("SweepInterval"));
            }
        }

        private string currentRecordFile = string.Empty;
        public string CurrentRecordFile
        {
            get { return currentRecordFile; }
            set
            {
                this.currentRecordFile = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentRecordFile"));
            }
        }

        private string currentDataRunFile = string.Empty;
        public string CurrentDataRunFile
        {
            get { return currentDataRunFile; }
            set
            {
                this.currentDataRunFile = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentDataRunFile"));
            }
        }

        /// <summary>
        /// Plain public fields with no change notification. PopulateLineString reads them as the
        /// measured output and the spectrometer value.
        /// </summary>
        public double CurrentOPOMeterReading = 0;

        public double CurrentSpectrometerReading = 0;

        private bool recordingAvailable = false;
        /// <summary>
        /// Whatever is assigned, this stays false while a data run is active.
        /// </summary>
        public bool RecordingAvailable
        {
            get { return recordingAvailable; }
            set
            {
                if (!this.dataRunning) recordingAvailable = value;
                else recordingAvailable = false;
                OnPropertyChanged(new PropertyChangedEventArgs("RecordingAvailable"));
            }
        }

        private string currentInternalFixedPower = string.Empty;
        public string CurrentInternalFixedPower
        {
            get { return currentInternalFixedPower; }
            set
            {
                currentInternalFixedPower = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentInternalFixedPower"));
            }
        }

        private string currentInternalVariablePower = string.Empty;
        public string CurrentInternalVariablePower
        {
            get { return currentInternalVariablePower; }
            set
            {
                currentInternalVariablePower = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentInternalVariablePower"));
            }
        }

        private string currentInternalWavelength = string.Empty;
        public string CurrentInternalWavelength
        {
            get { return currentInternalWavelength; }
            set
            {
                currentInternalWavelength = value;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentInternalWavelength"));
            }
        }


        #endregion

        #region methods

        /// <summary>
        /// Builds the data-run row after the timestamp. Commas inside values become dots so they
        /// cannot split a CSV cell. Without the IR meter the row has five values; with it, a sixth
        /// is appended after a comma. A blank line is five zeros.
        /// </summary>
        private string PopulateLineString(bool blankLine)
        {
            string retval = string.Empty;
            if (blankLine) return "0,0,0,0,0";
            // Internal wavelength is populated by the DataRunThread itself
            retval += CurrentInternalWavelength.Replace(',', '.') + ",";
            retval += CurrentSpectrometerReading.ToString() + ",";
            retval += CurrentInternalVariablePower.Replace(',', '.') + ",";
            retval += CurrentInternalFixedPower.Replace(',', '.') + ",";
            retval += CurrentOPOMeterReading.ToString() + (this.IRMeterSelected ? "," : string.Empty);
            if (IRMeterSelected) retval += CurrentIRMeterReading.Replace(',', '.');
            return retval;
        }

        /// <summary>
        /// For each parameter, looks up the device by its DeviceType and DeviceInstance and queries
        /// the command made from FunctionPrefix plus Function. A successful reply, minus trailing
        /// CR/LF, is stored back into the parameter. A failed query writes "N/A". The final TrimEnd
        /// drops the trailing separator, so two parameters, one reading "1.5" and one failing, give
        /// "1.5,N/A".
        /// </summary>
        private string PopulateProfileLineString()
        {
            string retval = string.Empty;
            string tempString = "0";
            int deviceType;
            foreach (ParameterData data in prof.Parameters)
            {
                deviceType = (int)data.DeviceType;
                if (
                    Devices.DeviceArray[deviceType][data.DeviceInstance].GetParam(
                        data.FunctionPrefix + data.Function, out tempString))
                {
                    string replacedValue = tempString.TrimEnd('\r', '\n');
                    data.Text = replacedValue;
                    data.TimeStamp = DateTime.Now;
                    retval += data.Text.Replace(',', '.') + ",";
                }
                else
                {
                    retval += "N/A,";
                }
            }

            retval = retval.TrimEnd(',');

            return retval;
        }

        #endregion

        #region GUI Events

        /// <summary>
        /// Seeds the dialog from the current path. "C:\data\run.csv" opens in "C:\data" with
        /// "run.csv" filled in, while a path without a backslash opens with both empty. Only an OK
        /// result changes CurrentDataRunFile.
        /// </summary>
        private void DataRunFileBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string[] arrayFileNameandPath = CurrentDataRunFile.Split('\\');
            string fileName = "";
            string filePath = "";

            if (CurrentDataRunFile.Contains('\\'))
            {
                fileName = arrayFileNameandPath[arrayFileNameandPath.Length - 1];
                filePath = CurrentDataRunFile.Remove(CurrentDataRunFile.IndexOf(fileName) - 1);
            }

            SaveFileDialog saveFilter = new SaveFileDialog();
            saveFilter.Filter = "CSV files (*.csv)|*.csv";
            saveFilter.FilterIndex = 1;
            saveFilter.RestoreDirectory = true;
            saveFilter.FileName = fileName;
            saveFilter.InitialDirectory = filePath;

            DialogResult result = saveFilter.ShowDialog();

            saveFilter.RestoreDirectory = true;

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                this.CurrentDataRunFile = saveFilter.FileName;                                
            }

        }

        /// <summary>
        /// Same flow as the data-run browse button, applied to CurrentRecordFile.
        /// </summary>
        private void RecordFileBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            string[] arrayFileNameandPath = CurrentRecordFile.Split('\\');
            string fileName = "";
            string filePath = "";

            if (CurrentRecordFile.Contains('\\'))
            {
                fileName = arrayFileNameandPath[arrayFileNameandPath.Length - 1];
                filePath = CurrentRecordFile.Remove(CurrentRecordFile.IndexOf(fileName) - 1);
            }

            SaveFileDialog saveFilter = new SaveFileDialog();
            saveFilter.Filter = "CSV files (*.csv)|*.csv";
            saveFilter.FilterIndex = 1;
            saveFilter.RestoreDirectory = true;
            saveFilter.FileName = fileName;
            saveFilter.InitialDirectory = filePath;

            DialogResult result = saveFilter.ShowDialog();

            saveFilter.RestoreDirectory = true;

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                this.CurrentRecordFile = saveFilter.FileName;
            }
        }

        /// <summary>
        /// Stopping only clears the flag, and the record thread exits after its current sleep.
        /// Starting requires the bound interval control to pass WPF validation.
        /// </summary>
        private void Record_Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.Recording)
            {
                this.Recording = false;
            }
            else
            {

                if (port == null) port = (ChameleonPort)Devices.DeviceArray[(int)DeviceType.CHAMELEON][0];


                if (!Validation.GetHasError(RecordIntervalUpDown))
                {

                    this.Cursor = Cursors.Wait;

                    // Blocks the UI thread, showing the wait cursor, until a previous record
                    // thread has left its loop.
                    while (this.RecordThreadRunningState) { Thread.Sleep(100); }

                    // Recording is set before the work item is queued so the new thread finds it
                    // true at its first check.
                    this.Recording = true;

                    ThreadPool.QueueUserWorkItem(new WaitCallback(RecordThread));

                    this.Cursor = Cursors.Arrow;

                }
                else this.Recording = false;
            }
        }



        /// <summary>
        /// Before a run starts, any sweep or recording is stopped and the UI thread waits for those
        /// threads to exit, so their commands and file writes are finished first. They stay stopped
        /// even if the user then cancels.
        /// </summary>
        private void DataRun_Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataRunning)
            {
                this.DataRunning = false;
            }
            else
            {
                if (port == null) port = (ChameleonPort)Devices.DeviceArray[(int)DeviceType.CHAMELEON][0];

                if (this.Sweeping)
                {
                    this.Sweeping = false;
                    while (this.SweepThreadRunningState)
                    {
                        Thread.Sleep(200);
                    }
                }

                if (this.Recording)
                {
                    this.Recording = false;
                    while (this.RecordThreadRunningState)
                    {
                        Thread.Sleep(200);
                    }
                }

                MessageBoxResult result;

                if (!this.OPOMeterSelected && !this.IRMeterSelected && !this.SpectrometerSelected)
                {
                    result = System.Windows.MessageBox.Show("No external instruments are configured." + "\r\n" + "Do you want to continue with the DataRun?", "No instruments configured", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.No) return;
                }
                DataRunSerialNumberDialog dialog = new DataRunSerialNumberDialog();
                // The dialog asks for a manual IR reading only when the IR meter is not selected,
                // that is, when rows carry no IR column.
                dialog.IRPowerMeterEnabled = !this.IRMeterSelected;
                dialog.ShowDialog();

                // Process data collected from dialog.
                if (dialog.DialogResult == true)
                {
                    this.MRUSerialNumber = dialog.MRUSerialNumber;
                    this.PSUSerialNumber = dialog.PSUSerialNumber;
                    this.ChillerSerialNumber = dialog.ChillerSerialNumber;
                    this.IRPowerReading = dialog.IRPowerReading;

                    // Setting DataRunning before queuing lets the thread's loop start. The setter
                    // also disables recording and saves the profile.
                    this.DataRunning = true;

                    ThreadPool.QueueUserWorkItem(new WaitCallback(DataRunThread));
                }
                else
                {
                    System.Windows.MessageBox.Show("DataRun cancelled");
                }

            }
        }


        /// <summary>
        /// Stopping only clears the flag. Starting requires every sweep field to pass validation
        /// and the max to be strictly greater than the min.
        /// </summary>
        private void Sweep_Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.Sweeping)
            {
                this.Sweeping = false;
            }
            else
            {

                if (port == null) port = (ChameleonPort)Devices.DeviceArray[(int)DeviceType.CHAMELEON][0];


                if (Validation.GetHasError(SweepMinUpDown) || Validation.GetHasError(SweepIntervalUpDown) || Validation.GetHasError(SweepMaxUpDown)
                    || Validation.GetHasError(SweepStepsUpDown) || sweepMax <= sweepMin)
                {
                    System.Windows.MessageBox.Show("The values for the wavelength sweep are invalid." + "\r\n" + "Please ensure the Max is greater than the Min.");
                    this.Sweeping = false;
                }
                else
                {

                    this.Cursor = Cursors.Wait;

                    while (this.SweepThreadRunningState) Thread.Sleep(100);

                    // Resetting the wavelength here makes each new sweep begin from sweepMin, not
                    // from where the last one stopped.
                    CurrentWavelength = sweepMin;

                    this.Sweeping = true;

                    ThreadPool.QueueUserWorkItem(new WaitCallback(SweepThread));

                    this.Cursor = Cursors.Arrow;
                }
            }

        }



        #endregion

        #region INotifyPropertyChanged members


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event on the calling thread, which is a worker thread when a loop changes
        /// DataRunning, Recording or the internal readings.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion

    }


}
