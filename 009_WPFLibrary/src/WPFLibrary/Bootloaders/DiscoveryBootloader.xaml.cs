/*
 * A WPF window that upgrades the firmware of two targets, the OPO and the pump, over the shared
 * connection object in Port. On load it reads the connection's prompt text and bootloader version
 * to decide which targets can be upgraded and whether pump traffic passes through the OPO
 * (passthrough). An S-record upgrade runs on a thread-pool worker, AsynchronousUpgrade, which
 * validates and counts the file, sends one line at a time and waits for a '.' acknowledgement, and
 * raises progressEvent and upgradeCompleteEvent; the handlers re-invoke themselves on the UI
 * thread through the Dispatcher. When DNGXUpgrade is set, the OPO is instead flashed from a HEX
 * file through the STM32FX library in DoFlash and PerformSTM32FXFlash. After a successful OPO
 * upgrade the completion handler restarts the unit, reopens Port, saves the file path in Profile
 * and then calls UpgradePump, which does nothing unless PumpUpgrade is set. Port and Profile must
 * be assigned before the window loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Timers;
using System.Windows.Threading;
using System.Globalization;
using STM32FX;

namespace WPFLibrary.Bootloaders
{
    /// <summary>
    /// Interaction logic for DiscoveryBootloader.xaml
    /// </summary>
    public partial class DiscoveryBootloader : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Millisecond time of the latest write in SendSrecord, against which the 2000 ms reply
        /// timeout is measured; it is static, so every instance of the window shares it.
        /// </summary>
        private static long startTimestamp = 0;
        /// <summary>
        /// Set by CountSrecords to the number of leading valid records; AsynchronousUpgrade sends
        /// one record before its loop and totalSrecords - 1 inside it, and reports this value as
        /// the progress total.
        /// </summary>
        public int totalSrecords = 0;
        /// <summary>
        /// Selects the HEX flashing path in UpgradeButton_Click, and skips the pump file and
        /// version setup in Window_Loaded and the SwitchBootLoader(false) call after an OPO
        /// upgrade.
        /// </summary>
        private bool dNGXUpgrade = false;
        public delegate void ProgressEventSignature(object sender, ProgressEventArgs args);
        /// <summary>
        /// Raised on the worker thread once per record sent; DiscoveryBootloader_progressEvent is
        /// attached in Window_Loaded.
        /// </summary>
        public event ProgressEventSignature progressEvent;
        public delegate void UpgradeCompleteEventSignature(object sender, UpgradeEventArgs args);
        /// <summary>
        /// Raised once at the end of each worker run with the device and the overall result; the
        /// handler chooses the restart sequence from these.
        /// </summary>
        public event UpgradeCompleteEventSignature upgradeCompleteEvent;
        /// <summary>
        /// Starts true, so the OPO is upgraded first unless Window_Loaded finds the GROUSE&gt;
        /// prompt and clears it.
        /// </summary>
        private bool oPOUpgrade = true;
        /// <summary>
        /// Copied from the OPOFile text box on the UI thread before DoFlash is queued, so the pool
        /// thread reads a plain string instead of a control that belongs to the UI thread.
        /// </summary>
        private string oPOUpgradePath = "";
        /// <summary>
        /// Carries the zero-based index of the record just sent and the total record count; the
        /// handler shows both and sets the progress bar maximum to Total.
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            private int prog;
            private int tot;

            public ProgressEventArgs(int progress, int total)
            {
                prog = progress;
                tot = total;
            }

            public int Progress
            {
                get { return prog; }
            }
            public int Total
            {
                get { return tot; }
            }
        }
        /// <summary>
        /// Tells the completion handler which restart sequence to run and tells GetVersionString
        /// which query to send.
        /// </summary>
        public enum UpgradeDevice { OPO, Pump };
        /// <summary>
        /// Result is true only when the worker sent every record, or when the HEX flash reported
        /// success.
        /// </summary>
        public class UpgradeEventArgs : EventArgs
        {
            private UpgradeDevice dev;
            private bool result;

            public UpgradeEventArgs(UpgradeDevice d, bool res)
            {
                dev = d;
                result = res;
            }

            public UpgradeDevice Device
            {
                get { return dev; }
            }
            public bool Result
            {
                get { return result; }
            }
        }
        /// <summary>
        /// Set only by AsynchronousUpgrade from its work item; SendSrecord reads it to decide on
        /// the pump delay. DoFlash reports whatever value is present, which is the enum default OPO
        /// if no S-record upgrade has run.
        /// </summary>
        private UpgradeDevice theDeviceBeingUpgraded;

        /// <summary>
        /// Every command, query and S-record goes through this connection; it must be set before
        /// the window is shown because Window_Loaded queries it immediately.
        /// </summary>
        public CommsLibrary.GenericConnectionClass Port;
        /// <summary>
        /// Supplies the default OPO and pump file paths, and stores the path used after a
        /// successful upgrade through SerializeProfile.
        /// </summary>
        public WPFLibrary.Profiles.MacallanProfile Profile;
        /// <summary>
        /// Messages that the worker stores in the plain status field; on failure the completion
        /// handler copies that field into the bound Status property.
        /// </summary>
        const string NO_FAULT = "No Fault";
        const string FAULT_WRONG_PRG_FILE_MSG = "Failed reading programming file";
        const string FAULT_ENTER_BTL_MODE_MSG = "Failed to enter in bootloader mode";
        const string FAULT_SENDING_SRECORD_MSG = "Failed sending S-Record";
        /// <summary>
        /// The worker writes this field directly, which raises no PropertyChanged, so the text only
        /// reaches the UI when the completion handler assigns it to Status.
        /// </summary>
        string status = string.Empty;
        /// <summary>
        /// True when the pump is reached through the OPO: pump versions are queried with ?SEED:SV,
        /// the pump bootloader is entered with SwitchSeedBootLoader, and EXIT and SEED:DIRECT=0 are
        /// sent after the pump restarts.
        /// </summary>
        private bool passthrough = true;
        /// <summary>
        /// Parsed from the ?SV reply on load; a value above 3 enables pump passthrough, and a value
        /// of 3.02 or less adds a delay when sending pump records through passthrough.
        /// </summary>
        private double bootloaderVersion;
        private string oPOOldVersion = string.Empty;
        private string oPONewVersion = string.Empty;
        private string pumpOldVersion = string.Empty;
        private string pumpNewVersion = string.Empty;
        private bool oPOAvailable;
        private bool pumpAvailable;
        private bool pumpUpgrade;
        /// <summary>
        /// Set by tmr_Elapsed on a timer thread and polled by the completion handler while it waits
        /// for a restart.
        /// </summary>
        private bool timerExpired;

        /// <summary>
        /// The worker and Window_Closing write this field directly to stop the record loop, without
        /// raising a change notification; the Upgrading property is used when the UI must refresh.
        /// </summary>
        bool upgrading = false;
        private int progressValue;

        public DiscoveryBootloader()
        {
            // DataContext is the window itself, so XAML bindings resolve against the properties
            // below.
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Prompt "GROUSE&gt;" means only the pump answers, directly. A prompt containing "BTL&gt;"
        /// in any case makes both targets available without passthrough and fills no file paths or
        /// versions. Any other prompt makes the OPO available, and the pump only when the
        /// bootloader version is above 3, in which case it is reached by passthrough.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {                      
            Upgrading = false;

            // Read before the branch because the else path compares it with 3, and
            // GetBootloaderVersionString itself picks the reply field by prompt.
            bootloaderVersion = GetBootloaderVersionString();

            if (Port.PromptText != "GROUSE>")
            {
                if (Port.PromptText.ToUpper().Contains("BTL>"))
                {
                     // In bootloader mode neither file box nor any old version is filled here, so
                     // the user must browse to the files.
                     PumpAvailable= true;
                     OPOAvailable = true;
                     passthrough = false;                     
                }
                else
                {
                    OPOAvailable = true;

                    if (bootloaderVersion > 3)
                    {
                        PumpAvailable = true;
                        PumpUpgrade = false;
                        passthrough = true;
                    }
                    else
                    {
                        PumpAvailable = false;
                        PumpUpgrade = false;
                        passthrough = false;
                    }

                    OPOFile.Text = Profile.UpgradeFilePath;
                    if (!DNGXUpgrade)
                        pumpFile.Text = Profile.UpgradeSeedFilePath;
                    // passthrough is already set at this point, which matters because
                    // GetVersionString chooses its query from it.
                    OPOOldVersion = GetVersionString(UpgradeDevice.OPO);
                    if (!DNGXUpgrade)
                        PumpOldVersion = GetVersionString(UpgradeDevice.Pump);
                }               
            }
            else
            {
                OPOAvailable = false;
                OPOUpgrade = false;
                PumpAvailable = true;
                PumpUpgrade = true;
                pumpFile.Text = Profile.UpgradeSeedFilePath;
                passthrough = false;
                PumpOldVersion = GetVersionString(UpgradeDevice.Pump);
            }

            // Handlers are attached when the window loads, so an upgrade started before loading
            // would raise events with no listener.
            progressEvent += DiscoveryBootloader_progressEvent;
            upgradeCompleteEvent += DiscoveryBootloader_upgradeCompleteEvent;
        }

        /// <summary>
        /// Only asks when an upgrade is running. Answering Yes clears upgrading, so the record loop
        /// in AsynchronousUpgrade stops at its next check and reports failure; the window then
        /// waits 100 ms and closes. Answering No cancels the close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (upgrading)
            {
                MessageBoxResult interruptUpgrade = System.Windows.MessageBox.Show("Closing this window will interrupt the upgrade process. This may cause corruption of the laser firmware and result in permanent loss of communication with the laser.\r\n" +
                    "Are you sure you want close this window?", "Interrupting upgrade", MessageBoxButton.YesNo);
                if (interruptUpgrade == MessageBoxResult.Yes)
                {
                    upgrading = false;
                    System.Threading.Thread.Sleep(100);
                    e.Cancel = false;
                }
                else
                    e.Cancel = true;
            }
        }

        /// <summary>
        /// Raises no change notification; the owner must set it before the window loads for
        /// Window_Loaded to honour it.
        /// </summary>
        public bool DNGXUpgrade
        {
            get
            {
                return dNGXUpgrade;
            }
            set
            {
                dNGXUpgrade = value;
            }
        }
       
        /// <summary>
        /// Each setter in this group stores the value and raises PropertyChanged with the
        /// property's name, so bound controls in the XAML refresh.
        /// </summary>
        public bool OPOAvailable
        {
            get
            {
                return oPOAvailable;
            }
            set
            {
                oPOAvailable = value;
                OnPropertyChanged(new PropertyChangedEventArgs("OPOAvailable"));
            }
        }

        public bool OPOUpgrade
        {
            get
            {
                return oPOUpgrade;
            }
            set
            {
                oPOUpgrade = value;
                OnPropertyChanged(new PropertyChangedEventArgs("OPOUpgrade"));
            }
        }
        /// <summary>
        /// Read-only from outside; only UpgradeButton_Click sets the backing field, just before
        /// DoFlash is queued.
        /// </summary>
        public string OPOUpgradePath
        {
            get
            {
                return oPOUpgradePath;
            }
        }


        public bool PumpAvailable
        {
            get
            {
                return pumpAvailable;
            }
            set
            {
                pumpAvailable = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PumpAvailable"));
            }
        }

        public bool PumpUpgrade
        {
            get
            {
                return pumpUpgrade;
            }
            set
            {
                pumpUpgrade = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PumpUpgrade"));
            }
        }


        public bool Upgrading
        {
            get
            {
                return upgrading;
            }
            set
            {
                upgrading = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Upgrading"));
            }
        }

        /// <summary>
        /// On the S-record path this is the index of the record just sent, with the bar maximum set
        /// to the total; on the HEX path MonitorFlashProgress sets it as a percentage from 0 to
        /// 100.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                return progressValue;
            }
            set
            {
                progressValue = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProgressValue"));
            }
        }

        /// <summary>
        /// Status of the upgrade
        /// </summary>
        public string Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Status"));
            }
        }

        public string OPOOldVersion
        {
            get
            {
                return oPOOldVersion;
            }
            set
            {
                oPOOldVersion = value;
                OnPropertyChanged(new PropertyChangedEventArgs("OPOOldVersion"));
            }
        }
        public string OPONewVersion
        {
            get
            {
                return oPONewVersion;
            }
            set
            {
                oPONewVersion = value;
                OnPropertyChanged(new PropertyChangedEventArgs("OPONewVersion"));
            }
        }

        public string PumpOldVersion
        {
            get
            {
                return pumpOldVersion;
            }
            set
            {
                pumpOldVersion = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PumpOldVersion"));
            }
        }
        public string PumpNewVersion
        {
            get
            {
                return pumpNewVersion;
            }
            set
            {
                pumpNewVersion = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PumpNewVersion"));
            }
        }

        #region Property Changed Event
        // The event should always be public and we should follow the Event Handler Invoker design pattern
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; the bindings created from
        /// DataContext attach one.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Quick null check to verify that there are event listeners
            if (PropertyChanged != null)
            { // Call the event and pass along the arguments
                PropertyChanged(this, e);
            }
        }
        #endregion Implementation of INotifyPropertyChanged     

        /// <summary>
        /// Pre-fills the dialog from the current path. For "C:\fw\a.s" the split gives the name
        /// "a.s", and removing from the character before that name gives the directory "C:\fw"
        /// without the trailing backslash. A path with no backslash opens the dialog with an empty
        /// name and directory.
        /// </summary>
        private void opoBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Extract the current FileName to pass to the Open File Dialog
            string[] splitPath = OPOFile.Text.Split('\\');
            string fileName = "";
            string directory = "";


            // Used to prefill the File Name and Location when the Open File dialog shows up
            if (OPOFile.Text.Contains('\\'))
            {
                fileName = splitPath[splitPath.Count() - 1];
                directory = OPOFile.Text.Remove(OPOFile.Text.IndexOf(fileName) - 1);
            }

            //default settings for the Open File dialog
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.FileName = fileName;
            dlg.InitialDirectory = directory;

            System.Windows.Forms.DialogResult result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                // The text box changes only when the dialog returns OK; cancelling keeps the
                // previous path.
                OPOFile.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Same pre-fill and selection logic as the OPO browse button, applied to the pump file
        /// box.
        /// </summary>
        private void pumpBrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Extract the current FileName to pass to the Open File Dialog
            string[] splitPath = pumpFile.Text.Split('\\');
            string fileName = "";
            string directory = "";

            // Used to prefill the File Name and Location when the Open File dialog shows up
            if (pumpFile.Text.Contains('\\'))
            {
                fileName = splitPath[splitPath.Count() - 1];
                directory = pumpFile.Text.Remove(pumpFile.Text.IndexOf(fileName) - 1);
            }

            //default settings for the Open File dialog
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.FileName = fileName;
            dlg.InitialDirectory = directory;

            System.Windows.Forms.DialogResult result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                pumpFile.Text = dlg.FileName;
            }

        }

        /// <summary>
        /// Three paths: S-record OPO upgrade when DNGXUpgrade is clear, HEX flash when it is set,
        /// and pump-only upgrade when OPOUpgrade is clear.
        /// </summary>
        private void UpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (OPOUpgrade)
            {
                if (!DNGXUpgrade)
                {
                    //for the additional error check of file name - contains "MACOPO"
                    string[] splitPath = OPOFile.Text.Split('\\');
                    // Only the last path segment is checked, so a folder name containing MACOPO
                    // does not satisfy the test.
                    string fileName = splitPath[splitPath.Count() - 1];
                    //file name must contain "MACOPO" part.
                    if (!fileName.ToUpper().Contains("MACOPO"))
                    {
                        System.Windows.MessageBox.Show("Invalid DiscoveryOPO file selected. The file name normally includes the string ''MACOPO''.");
                    }
                    else
                    {
                        Upgrading = true;
                        Status = "Switching OPO into bootloader mode.";

                        // Enter bootloader mode and check string is returned
                        if (!Port.SwitchBootLoader(true))
                        {
                            System.Windows.MessageBox.Show("Upgrade unsuccessful. Unable to switch Unit into bootloader mode.");
                            Upgrading = false;

                        }
                        else
                        {
                            Status = "Starting bootloader process.";
                            // The work item array must keep this order, because
                            // AsynchronousUpgrade casts element 0 to the file path and element 1
                            // to the device.
                            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(AsynchronousUpgrade), new Object[] { OPOFile.Text, UpgradeDevice.OPO });
                        }
                    }
                }
                else
                {
                    // Unlike the S-record path, the HEX path checks that the file exists but does
                    // not check its name.
                    if (File.Exists(OPOFile.Text))
                    {
                        oPOUpgradePath = OPOFile.Text;
                        
                        string[] splitPath = OPOFile.Text.Split('\\');
                        string fileName = "";
                        string directory = "";

                        if (OPOFile.Text.Contains('\\'))
                        {
                            fileName = splitPath[splitPath.Count() - 1];
                            directory = OPOFile.Text.Remove(OPOFile.Text.IndexOf(fileName) - 1);
                        }

                        // Releases the serial port so that the SerialProtocol and STM32FXBTL
                        // connections, which DoFlash opens by port name, can use it.
                        Port.Close();
                        System.Threading.Thread.Sleep(200);

                        Upgrading = true;
                        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(DoFlash));


                    }
                    else
                    {
                        System.Windows.MessageBox.Show("The file:\r\n\r\n" + OPOFile.Text + "\r\n\r\nCannot be found.");
                    }
                }
            }
            else
            {
                // UpgradePump checks PumpUpgrade itself, so nothing happens here if neither target
                // is ticked.
                UpgradePump();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs on a pool thread. It validates and counts the whole file first, then re-reads it
        /// from the top and sends records in order; any send failure or a cleared upgrading flag
        /// ends the loop with result false. The reader is closed before the completion event is
        /// raised.
        /// </summary>
        private void AsynchronousUpgrade(object stateInfo)
        {
            Thread.CurrentThread.Name = "DiscoveryBootloaderAsynchronousUpgrade";

            Object[] parameterList = stateInfo as Object[];
            string theFile = (string)parameterList[0];
            theDeviceBeingUpgraded = (UpgradeDevice)parameterList[1];
            int baudRate = Port.BaudRate;
            int record = 0;
            DateTime upgradeStartTime = DateTime.Now;
            string sRec = "";
            StreamReader sr = null;

            bool result = true;

            // Reset so that a run that ends without an error message reports NO_FAULT.
            status = NO_FAULT;
            //Count the SRecords in the file for the progress bar
            if (!CountSrecords(theFile))
            {
                status = FAULT_WRONG_PRG_FILE_MSG;
                upgrading = false;
                result = false;
            }
            else
            {
                sr = new StreamReader(theFile);
                // Sending the first record outside the loop is why the loop runs totalSrecords - 1
                // times. With 100 valid records, one is sent here and 99 in the loop, and the last
                // progress report is 98 of 100.
                sRec = sr.ReadLine();
                if (SendSrecord(sRec))
                {
                    for (record = 0; record < totalSrecords - 1; record++)
                    {
                        /// <summary>
                        /// Checked before each record, so a close confirmed in Window_Closing stops
                        /// the transfer between two records.
                        /// </summary>
                        if (upgrading)
                        {
                            sRec = sr.ReadLine();
                            if (!SendSrecord(sRec))
                            {
                                status = FAULT_SENDING_SRECORD_MSG;
                                upgrading = false;
                                result = false;
                                break;
                            }
                            //Raise event
                            if (progressEvent != null)
                            {
                                // Raised synchronously; the handler uses Dispatcher.Invoke, so
                                // this thread waits until the UI has shown the progress.
                                progressEvent(this, new ProgressEventArgs(record, totalSrecords));
                            }
                        }
                        else
                        {
                            result = false;
                            break;
                        }
                    }
                }
                else
                {
                    status = FAULT_SENDING_SRECORD_MSG;
                    upgrading = false;
                    result = false;
                }
            }
            if (sr != null)
            {
                sr.Close();
                sr.Dispose();
            }

            if (upgradeCompleteEvent != null)
            {
                // Raised on this pool thread; the handler moves itself to the UI thread before
                // touching controls or Port.
                upgradeCompleteEvent(this, new UpgradeEventArgs(theDeviceBeingUpgraded, result));
            }


        }

        /// <summary>
        /// Returns the first comma-separated field of the version reply, for example "1.2" from
        /// "1.2,x". Without passthrough both devices are queried with ?SV, because the connected
        /// unit answers for itself.
        /// </summary>
        private string GetVersionString(UpgradeDevice dev)
        {
            string data = string.Empty;
            string[] paramParts = null;
            string devVer = string.Empty;

            if (passthrough)
            {
                if (dev == UpgradeDevice.OPO)
                {
                    Port.GetParam("?SV", out data);
                    paramParts = data.Split(',');

                    if (paramParts.Length > 0)
                        devVer = paramParts[0];
                }
                if (dev == UpgradeDevice.Pump)
                {
                    Port.GetParam("?SEED:SV", out data);
                    paramParts = data.Split(',');
                    if (paramParts.Length > 0)
                        devVer = paramParts[0];
                }
            }
            else
            {
                Port.GetParam("?SV", out data);
                paramParts = data.Split(',');
                if (paramParts.Length > 0)
                    devVer = paramParts[0];
            }

            return devVer;
        }

        /// <summary>
        /// At the GROUSE&gt; prompt the version is the second field of the ?SV reply, otherwise the
        /// third. A missing field or unparsable text leaves 0, which Window_Loaded treats as a
        /// bootloader of version 3 or less.
        /// </summary>
        private double GetBootloaderVersionString()
        {
            string data = string.Empty;
            string[] paramParts = null;
            string devVer = string.Empty;

            Port.GetParam("?SV", out data);

            if (Port.PromptText == "GROUSE>")
            {
                paramParts = data.Split(',');
                if (paramParts.Length > 1)
                    devVer = paramParts[1];

            }
            else
            {
                paramParts = data.Split(',');
                if (paramParts.Length > 2)
                    devVer = paramParts[2];
            }

            double fw = 0;
            // The invariant culture makes '.' the decimal separator whatever the PC's regional
            // settings are, so "3.05" parses as 3.05.
            double.TryParse(devVer, NumberStyles.Float, CultureInfo.InvariantCulture, out fw);
            return fw;
        }

        //Count the total S-Record blocks in file to be uploaded
        public bool CountSrecords(string fileName)
        {
            bool validFile = true;

            totalSrecords = 0;
            try
            {
                StreamReader sr = new StreamReader(fileName);
                string s = sr.ReadLine();
                while (validFile && (s != null))
                {
                    if (ValidateSrecord(s))
                    {
                        totalSrecords++;
                    }
                    else
                    {
                        if (s.Length > 0 && s[0] == -1)
                            continue;
                        validFile = false;
                    }
                    s = sr.ReadLine();
                }
                sr.Close();
                sr.Dispose();
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }

            return validFile;
        }

        //Send one Srecord line
        private bool SendSrecord(string sRecord)
        {
            char readRx = '\0';
            int txTryCount = 0;
            bool result;

            // Keep trying to send the packet until you get a response or you've tried 10 times.
            while (txTryCount++ < 10 && readRx != '.')
            {
                //   This is the only place we communicate with the S-Record file.  Of course, it is required to send S-Records.
                Port.LaserPort.WriteLine(sRecord);
                startTimestamp = CurrentTimestamp;
                while (true)
                {
                    try
                    {
                        // Adds a 190 ms pause before every byte read when the pump is reached by
                        // passthrough and the bootloader version is 3.02 or lower.
                        if ((passthrough) && (theDeviceBeingUpgraded == UpgradeDevice.Pump) && bootloaderVersion <= 3.02)
                            Thread.Sleep(190);

                        // Read exceptions are swallowed, so readRx keeps its previous value and
                        // the loop keeps polling until a terminator or the timeout.
                        readRx = (char)Port.LaserPort.ReadByte();
                    }
                    catch (Exception)
                    {
                    }
                    if (readRx == '.' || readRx == 'x')
                    {

                        break; // Found the end of the packet, break out of the loop.
                    }
                    // Without this check a missing reply would keep the inner loop running
                    // forever.
                    if (ElapsedTimestamp(startTimestamp, CurrentTimestamp) > 2000)
                    {
                        break; //Start timeout found, break out of the loop                        (The LPC shouldn't take this long to respond)
                    }
                }
            }
            if (txTryCount < 10)
            {
                result = true;
            }
            else
            {
                result = false;
            }
            return result;  // Return the result.
        }

        /// <summary>
        /// Accepts only S0, S3 and S7 lines of at least 14 characters. Characters 2-3 hold the
        /// count byte, 4-11 a 4-byte address, and the data and then a checksum byte follow from 12.
        /// dataLength is the count minus 5 (four address bytes and the checksum), so a count of
        /// 0x0D means 8 data bytes and requires a line of at least 30 characters.
        /// </summary>
        private bool ValidateSrecord(string sRecord)
        {
            bool status = true;
            byte sRecordChecksum;
            uint dataChecksum, csum, calcCsum;
            uint dataLength = 0;
            uint temp;
            byte[] intBytes = new byte[80];

            //Basic S-Record check
            if ((sRecord.Length >= 14) && (sRecord[0] == 'S') && ((sRecord[1] == '0') || (sRecord[1] == '3') || sRecord[1] == '7'))
            {
                //OK, check record string consistency

                sRecordChecksum = 0;
                //string length (should be 2 zeros)
                status &= ConvertBlock(sRecord.Substring(2), intBytes, ref sRecordChecksum, 1, false);
                // dataLength is unsigned, so a count below 5 wraps to a very large number and
                // fails the 80-byte limit check below, rejecting the line.
                dataLength = (uint)(intBytes[0] - 5);
                        
                // The limit of 80 matches the size of intBytes, and the length test keeps the
                // following Substring calls inside the line.
                if (dataLength <=80 && sRecord.Length >= 14 + dataLength * 2)
                {
                    //get 32 bit address (should ignore as we do not need to store it)
                    status &= ConvertBlock(sRecord.Substring(4), intBytes, ref sRecordChecksum, 4, true);
                    temp = (uint)((intBytes[0]) + (intBytes[1] << 8) + (intBytes[2] << 16) + (intBytes[3] << 24));

                    //For S3 records, these are the parameters to be written
                    status &= ConvertBlock(sRecord.Substring(12), intBytes, ref sRecordChecksum, dataLength, false);

                    // Captured before the checksum byte itself is added, so it holds the
                    // byte-wrapped sum of the count, address and data bytes.
                    dataChecksum = sRecordChecksum;

                    if ((status) && (sRecord[1] == '3'))
                    {
                        //Compatibilidade with previous version of Discovery and Grouse
                        for (uint k = 0; k < dataLength; k += 2)
                        {
                            uint temp1 = (uint)((intBytes[k]) + (intBytes[k + 1] << 8));
                        }

                    }

                    //get checksum
                    status &= ConvertBlock(sRecord.Substring(12 + (int)dataLength * 2), intBytes, ref sRecordChecksum, 1, false);
                    csum = (uint)intBytes[0];

                    //check checksum
                    calcCsum = 0xFF - (dataChecksum & 0xFF);
                    if (csum != calcCsum)
                        status = false;
                }
                else
                    status = false;
            }
            else
                status = false;

            return status;
        }

        /// <summary>
        /// Converts dataLength pairs of hex characters from the start of text into Bytes and adds
        /// each byte to the running checksum, which wraps at 256. With reverse set, the first pair
        /// goes to the last slot: "08001000" with length 4 fills Bytes[3..0] with 08, 00, 10, 00.
        /// Conversion stops at the first bad pair and returns false.
        /// </summary>
        private bool ConvertBlock(string text, byte[] Bytes, ref byte sRecordChecksum, uint dataLength, bool reverse)
        {
            bool result1 = true;
            uint count = dataLength;
            uint Index, TextIndex;
            byte data;

            TextIndex = 0;
            if (reverse)
                Index = dataLength - 1;
            else
                Index = 0;

            while ((dataLength != 0) && result1)
            {
                // Substring throws if text holds fewer than two characters per byte;
                // ValidateSrecord checks the line length before calling.
                result1 = AsciiToHex(text.Substring((int)TextIndex, 2), out data);

                sRecordChecksum = (byte)(sRecordChecksum + data);
                Bytes[Index] = data;

                if (reverse)
                    Index--;
                else
                    Index++;

                TextIndex += 2;

                dataLength--;
            }
            return result1;
        }


        /// <summary>
        /// Converts two hex characters to a byte; any conversion exception gives 0 and false
        /// instead of propagating.
        /// </summary>
        private bool AsciiToHex(String text, out byte data)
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
        /// Wall-clock milliseconds from DateTime.Now ticks (10,000 ticks per millisecond), used
        /// only for the reply timeout.
        /// </summary>
        private long CurrentTimestamp
        {
            get
            {

                DateTime time = DateTime.Now;

                return time.Ticks / TimeSpan.TicksPerMillisecond;

            }

        }

        private long ElapsedTimestamp(long startTimestamp, long currentTimestamp)
        {
            return (currentTimestamp - startTimestamp);
        }


        /// <summary>
        /// Pushes a nested dispatcher frame that ends when a Background-priority item runs, so
        /// pending higher-priority work such as rendering and binding updates is processed first.
        /// This lets the window repaint during the blocking loops and calls on the UI thread.
        /// </summary>
        private void ForceUIUpdate()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                                         new DispatcherOperationCallback(parameter =>
                                         {
                                             frame.Continue = false;
                                             return null;
                                         }), null);
            Dispatcher.PushFrame(frame);
        }        

        /// <summary>
        /// Called from the Upgrade button when the OPO is not selected, and again after a
        /// successful OPO upgrade; it does nothing unless PumpUpgrade is set.
        /// </summary>
        private void UpgradePump()
        {
            if (PumpUpgrade)
            {
                Upgrading = true;

                //for the additional error check of file name - contains "GROUSE"
                string[] splitPath = pumpFile.Text.Split('\\');
                // Only the final path segment must contain GROUSE, in any case.
                string fileName = splitPath[splitPath.Count() - 1];
                //file name must contain "GROUSE" part.
                if (!fileName.ToUpper().Contains("GROUSE"))
                {
                    System.Windows.MessageBox.Show("Invalid Pump file selected. The file name normally includes the string ''GROUSE''.");
                    Upgrading = false;
                }
                else
                {
                    Upgrading = true;

                    Status = "Switching Pump into bootloader mode.";
                    // Repaints before the blocking bootloader switch so the new status text is
                    // visible while it runs.
                    ForceUIUpdate();

                    // Enter bootloader mode and check string is returned
                    if (passthrough)
                    {
                        if (!Port.SwitchSeedBootLoader(true))
                        {
                            System.Windows.MessageBox.Show("Upgrade unsuccessful. Unable to switch Unit into bootloader mode.");
                            Upgrading = false;
                            return;
                        }
                    }
                    else
                    {
                        if (!Port.SwitchBootLoader(true))
                        {
                            System.Windows.MessageBox.Show("Upgrade unsuccessful. Unable to switch Unit into bootloader mode.");
                            Upgrading = false;
                            return;
                        }
                    }

                    Status = "Starting pump bootloader process.";
                    // Same work item layout as the OPO path: the file path first, the device
                    // second.
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(AsynchronousUpgrade), new Object[] { pumpFile.Text, UpgradeDevice.Pump });
                }
            }
        }

        /// <summary>
        /// Called on the worker thread, it re-invokes itself through Dispatcher.Invoke so that the
        /// second call, on the UI thread, can set the bar maximum and the bound properties.
        /// </summary>
        void DiscoveryBootloader_progressEvent(object sender, ProgressEventArgs args)
        {
            // We cannot write to the UI directly. This is because this event is raised from the Controller thread.
            // The following code invokes this method on the main thread so that Dispatcher can change the UI objects.
            if (!Dispatcher.CheckAccess())
            {
                ProgressEventSignature delProgressEvent = new ProgressEventSignature(DiscoveryBootloader_progressEvent);
                object[] paramList = new object[2];
                paramList[0] = sender;
                paramList[1] = args;
                Dispatcher.Invoke(delProgressEvent, paramList);
            }
            else
            {
                Status = "Downloading block " + args.Progress.ToString() + " of " + args.Total.ToString();

                theProgressBar.Maximum = args.Total;
                ProgressValue = args.Progress;
            }
        }

        /// <summary>
        /// Runs on the UI thread after the same re-invoke step. On success it restarts the target
        /// and blocks, while still pumping UI frames, for a fixed wait, then reopens Port, reads
        /// the new version and saves the file path to the profile. On failure it shows the worker's
        /// status message.
        /// </summary>
        void DiscoveryBootloader_upgradeCompleteEvent(object sender, UpgradeEventArgs args)
        {
            // We cannot write to the UI directly. This is because this event is raised from the Controller thread.
            // The following code invokes this method on the main thread so that Dispatcher can change the UI objects.
            if (!Dispatcher.CheckAccess())
            {
                UpgradeCompleteEventSignature delUpgradeCompleteEvent = new UpgradeCompleteEventSignature(DiscoveryBootloader_upgradeCompleteEvent);
                object[] paramList = new object[2];
                paramList[0] = sender;
                paramList[1] = args;
                Dispatcher.Invoke(delUpgradeCompleteEvent, paramList);
            }
            else
            {
                if (args.Device == UpgradeDevice.OPO)
                {
                    if (args.Result)
                    {
                        Status = "Restarting OPO. Please wait .... ";
                        if (!DNGXUpgrade) {
                            // On the HEX path the flash library has already exited its bootloader,
                            // so this switch is skipped when DNGXUpgrade is set.
                            Port.SwitchBootLoader(false);
                        }

                        // The timer raises Elapsed on a pool thread and tmr_Elapsed sets
                        // timerExpired; meanwhile this loop keeps the UI thread responsive by
                        // pumping frames every 200 ms for roughly 12 seconds.
                        System.Timers.Timer tmr = new System.Timers.Timer();
                        tmr.Interval = 12000;
                        timerExpired = false;
                        tmr.Elapsed += new System.Timers.ElapsedEventHandler(tmr_Elapsed);
                        tmr.Start();
                        while (!timerExpired)
                        {
                            ForceUIUpdate();
                            Thread.Sleep(200);
                        }
                        tmr.Stop();
                        // Closing, waiting 200 ms and reopening gives a fresh connection to the
                        // restarted unit; Port.Connected then tells whether it answered.
                        Port.Close();
                        System.Threading.Thread.Sleep(200);
                        Port.Open();
                        Upgrading = false;
                        ProgressValue = 0;
                        if (Port.Connected)
                        {
                            Status = "OPO Upgrade Complete";
                            OPONewVersion = GetVersionString(UpgradeDevice.OPO);
                            Profile.UpgradeFilePath = OPOFile.Text;
                            Profile.SerializeProfile();

                            //Do the pump upgrade if required.
                            UpgradePump();
                        }
                        else
                            Status = "OPO Failed to restart. Try shutting down GUI and restarting.";
                    }
                    else
                    {
                        Status = status;
                    }
                }

                if (args.Device == UpgradeDevice.Pump)
                {
                    if (args.Result)
                    {
                        Status = "Restarting Pump. Please wait .... ";
                        // The pump is started with RUN=1 and then given a fixed 10 second wait,
                        // handled the same way as the OPO restart.
                        Port.SendCommand("RUN=1");                                             
                        System.Timers.Timer tmr = new System.Timers.Timer();
                        tmr.Interval = 10000;
                        timerExpired = false;
                        tmr.Elapsed += new System.Timers.ElapsedEventHandler(tmr_Elapsed);
                        tmr.Start();
                      
                        while (!timerExpired)
                        {
                            ForceUIUpdate();
                            Thread.Sleep(200);
                        }

                        tmr.Stop();

                        // In passthrough these two lines go to the OPO before the port is
                        // reopened.
                        if (passthrough)
                        {
                            Port.LaserPort.WriteLine("EXIT");
                            Port.LaserPort.WriteLine("SEED:DIRECT=0");
                        }       
                
                        Port.Close();
                        System.Threading.Thread.Sleep(200);
                        Port.Open();
                        Upgrading = false;
                        ProgressValue = 0;
                        if (Port.Connected)
                        {
                            Status = "Pump Upgrade Complete";
                            PumpNewVersion = GetVersionString(UpgradeDevice.Pump);
                            Profile.UpgradeSeedFilePath = pumpFile.Text;
                            Profile.SerializeProfile();
                        }
                        else
                            Status = "Pump Failed to restart.";
                    }
                    else
                    {
                        Status = status;
                    }
                }
            }
        }

        /// <summary>
        /// Timers default to AutoReset, so this fires every interval until the handler stops the
        /// timer; setting the flag again has no further effect.
        /// </summary>
        private void tmr_Elapsed(object sender, ElapsedEventArgs e)
        {
            timerExpired = true;
        }

        /// <summary>
        /// Runs on a pool thread. The completion event is raised in finally so the UI always hears
        /// the outcome. On failure Upgrading is cleared after the handler returns; on success the
        /// handler clears it.
        /// </summary>
        public void DoFlash(Object stateInfo)
        {
            Thread.CurrentThread.Name = "FlashThread";
            Status = "Restarting target firmware";
            ProgressValue = 0;

            bool result = true;

            try
            {                               
                // This connection only checks that the port can be opened at 19200 baud; it is
                // disconnected before the flash starts.
                SerialProtocol ptcl = new SerialProtocol(Port.PortName, 19200);

                if (!ptcl.Connect())
                {
                    Status = "Unable to connect to " + Port.PortName + "\r\nThe upgrade process was aborted.";
                    result = false;

                }

                if (result)
                {
                    ptcl.Disconnect();
                    // The flash requires a bootloader version of at least 2.0 and reads the path
                    // captured in OPOUpgradePath.
                    result = PerformSTM32FXFlash(OPOUpgradePath, 2.0F, true);
                    if(result)
                        Status = "Done";
            
                    ptcl.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Status = "Unable to connect to " + Port.PortName + ". The error was:\r\n" + ex.Message +"\r\n\r\n"+
                                    "The upgrade process was aborted.";
                result = false;
            }
            finally
            {                
                if (upgradeCompleteEvent != null)
                {
                    // Raised from finally, so an exception in the connection check still reaches
                    // the completion handler with result false.
                    upgradeCompleteEvent(this, new UpgradeEventArgs(theDeviceBeingUpgraded, result));
                }
                if (!result)
                    Upgrading = false;
            }
                      
        }

        /// <summary>
        /// Runs the steps in a chain gated by stepSuccessful: parse the HEX file, enter the
        /// bootloader, verify its version against minBTLSV, then send the records. The finally
        /// block exits the bootloader only if it was entered, and a failed exit turns an otherwise
        /// successful flash into failure. Each step writes its progress or error to Status.
        /// </summary>
        private bool PerformSTM32FXFlash(string recordFile, float minBTLSV, bool setLSEDriveHigh)
        {
            bool stepSuccessful = true;
            bool enteredBTL = false;
            string compareToHexFilePath = "";

            try
            {
                // The library's static record counter is reset so that MonitorFlashProgress starts
                // from zero.
                STM32FXBTL.HexCnt = 0;

                //Parse the HEX file
                HEXFileDecoder dec = new HEXFileDecoder();

                Status = "Parsing HEX file";
                if (!dec.ParseHEXFile(recordFile))
                {
                    Status = "Failed parsing " + recordFile;
                    stepSuccessful = false;
                }

                //Enter bootloader mode
                if (stepSuccessful)
                {

                    Status = "Entering Bootloader mode";
                    if (!STM32FXBTL.Enter(Port.PortName, 19200))
                    {

                        Status = "Failed to enter Bootloader mode on " + Port.PortName;
                        stepSuccessful = false;
                    }

                    if (stepSuccessful)
                        enteredBTL = true;
                
                }

                if (stepSuccessful)
                {
                    //Check Bootloader version
                    Status = "Confirming Bootloader version";
                    if (!STM32FXBTL.VerifySV(Port.PortName, minBTLSV))
                    {
                        Status = "Failed : Incorrect Bootloader version ";
                        stepSuccessful = false;
                    }
                }

                if (stepSuccessful)
                {
                    //Send HEX records
                    Status = "Sending HEX records";

                    // Stored before the monitor starts, because it is the denominator of the
                    // percentage.
                    HexRecords = (int)dec.HexCnt;

                    // The monitor runs on its own pool thread because Execute blocks until every
                    // record has been sent.
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(MonitorFlashProgress));
                    if (!STM32FXBTL.Execute(Port.PortName, recordFile, dec.HexCnt, false))
                    {
                        // Clearing the flag stops the monitor loop; on success the loop ends
                        // instead when the percentage reaches 100.
                        progressThreadRunning = false;
                        System.Threading.Thread.Sleep(10);
                        Status = "Failed sending HEX record";
                        stepSuccessful = false;
                    }
                }

            }
            catch (Exception)
            {
                Status = "Unexpected error during upgrade.";
                stepSuccessful = false;
            }
            finally
            {
                if (enteredBTL)
                {
                    //Exit Bootloader mode
                    Status = "Exiting Bootloader mode";
                    if (!STM32FXBTL.Exit(Port.PortName, Port.PortName, 19200))
                    {
                        Status = "Failed exiting Bootloader mode.";
                        stepSuccessful = false;
                    }
                }
            }
            return stepSuccessful;
        }

          /// <summary>
          /// Shared between PerformSTM32FXFlash and the monitor thread: the record total and the
          /// flag that keeps the monitor running.
          /// </summary>
          private int HexRecords = 0;
          private bool progressThreadRunning = false;
        //Reports the flash progress back to the window.
        private void MonitorFlashProgress(Object stateInfo)
        {
            Thread.CurrentThread.Name = "FlashProgressThread";
            progressThreadRunning = true;

            while ((ProgressValue < 100) && progressThreadRunning)
            {           
                ProgressValue = (int)((STM32FXBTL.HexCnt * 100) / HexRecords);
                Status = "Upgrade " + ProgressValue.ToString() + "% complete";       
            }
        }

    }
}
