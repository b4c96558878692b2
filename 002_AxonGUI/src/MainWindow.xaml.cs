using System;
using System.ComponentModel;
using System.Windows;
using System.Threading;
using System.Globalization;
using System.Windows.Input;
using CommsLibrary;

namespace AxonGUI
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Thread Constants
        /// <summary>
        /// Target length of one poll cycle, in milliseconds; the loop sleeps whatever part of it
        /// the queries did not use.
        /// </summary>
        private const int gathererPeriod = 1000;    // Thread frequency of main data update loop
        #endregion

        #region Thread Flags
        private bool threadLaserRunning = false;    // Is the laser data retrieval thread running
        /// <summary>
        /// While set, the poll loop sends no queries, so commands typed in the console are not
        /// interleaved with polling traffic.
        /// </summary>
        private bool pauseGather = false;           // Do we want the GUI to stop getting data and controlling the laser (e.g. if user is typing in a password).
        #endregion

        #region Dialogs
        private WPFLibrary.ConnectionFormUSBAware connectDlg;
        private CommandWindow commandDlg;
        private FaultsListForm faultDlg;
        #endregion

        #region PublicFields
        private GenericConnectionClass connection = new GenericConnectionClass();
        private bool connected = false;
        private bool laserSoftwareKeyswitch = false;
        private bool faultState = false;
        private double transmission = 0d;
        private bool laserTuning = false;
        private bool aOMInternalMode = false;
        private bool aOMAvailable = false;
        private bool transmissionBeingEdited = false;
        /// <summary>
        /// Commands are formatted with this culture so the decimal separator is always a point,
        /// e.g. 45.5 is sent as "45.5" and never "45,5".
        /// </summary>
        private CultureInfo cultureUS = CultureInfo.CreateSpecificCulture("en-US");

        private string GUIProductVersion = string.Empty;
        private string windowTitle = "AxonGUI";
        private string laserKeyswitchString = string.Empty;
        private string laserStatus = string.Empty;
        private string currentPower = "0.00";
        /// <summary>
        /// Index into the "ddd.d" text of the transmission box: 0 hundreds, 1 tens, 2 units, 3 the
        /// point, 4 tenths.
        /// </summary>
        private int currentCaretIndex = 4;                          // Press Tenths column by default

        // Callback function signatures:
        public delegate void NewConnectionSignature();
        public delegate void PopulateFieldsSignature();
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            connection.ConnectionEvent += ConnectionEventHandler;
            // Version shown as Major.Minor.Build, e.g. "1.2.3"; the revision number is left out.
            GUIProductVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "."
                              + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString() + "." 
                              + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Build.ToString();
            WindowTitle = "AxonGUI V" + GUIProductVersion + " - No Connection";
            CurrentCaretIndex = 4; 
        }

        /// <summary>
        /// Queue the "LaserThread" method on the thread pool.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set before queuing so the loop condition is already true when the pool thread
            // starts.
            threadLaserRunning = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(LaserThread));
        }

        /// <summary>
        /// Exit the thread and close any ports etc.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Clearing the flag ends the poll loop at its next check; the short pause comes before
            // the connection is closed.
            threadLaserRunning = false;
            Thread.Sleep(200);
            connection.Close();

            if (commandDlg != null)
                commandDlg.Close();
            if (faultDlg != null)
                faultDlg.Close();            
        }

        public GenericConnectionClass Connection
        {
            get => connection;
            set { connection = value; OnPropertyChanged(new PropertyChangedEventArgs("Connection")); }
        }
        public bool Connected        
        {
            get => connected;        
            set { connected = value; OnPropertyChanged(new PropertyChangedEventArgs("Connected")); }
        }
        public string WindowTitle
        {
            get => windowTitle;
            set { windowTitle = value; OnPropertyChanged(new PropertyChangedEventArgs("WindowTitle")); }
        }
        public bool LaserSoftwareKeyswitch
        {
            get => laserSoftwareKeyswitch;
            set { laserSoftwareKeyswitch = value; OnPropertyChanged(new PropertyChangedEventArgs("LaserSoftwareKeyswitch")); }
        }

        public string LaserKeyswitchString
        {
            get => laserKeyswitchString;
            set { laserKeyswitchString = value; OnPropertyChanged(new PropertyChangedEventArgs("LaserKeyswitchString")); }
        }

        public string LaserStatus
        {
            get => laserStatus;
            set { laserStatus = value; OnPropertyChanged(new PropertyChangedEventArgs("LaserStatus")); }
        }

        public Visibility FaultButtonVisibility
        {
            get
            {
                if (faultState)
                    return Visibility.Visible;
                // Hidden rather than Collapsed, so the button keeps its space and the layout does
                // not shift when a fault appears.
                return Visibility.Hidden;
            }
        }

        public bool FaultState
        {
            get => faultState;
            // Also raises FaultButtonVisibility, because that property is derived from this flag.
            set
            {
                faultState = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FaultState"));
                OnPropertyChanged(new PropertyChangedEventArgs("FaultButtonVisibility"));
            }
        }

        /// <summary>
        /// Read-only for bindings; the backing field is written by the poll thread with one decimal
        /// place.
        /// </summary>
        public string CurrentPower
        {
            get => currentPower;
        }

        /// <summary>
        /// Uses the current UI culture, unlike the commands sent to the laser.
        /// </summary>
        public string TransmissionReadout { get => transmission.ToString("F1"); }

        public double Transmission
        {
            get => transmission;
            // Also raises TransmissionReadout, because the readout is formatted from the same
            // field.
            set
            {
                transmission = value; OnPropertyChanged(new PropertyChangedEventArgs("Transmission"));
                OnPropertyChanged(new PropertyChangedEventArgs("TransmissionReadout"));
            }
        }

        public bool LaserTuning
        {
            get => laserTuning;
            set { laserTuning = value; OnPropertyChanged(new PropertyChangedEventArgs("LaserTuning")); }
        }

        public int CurrentCaretIndex
        {
            get => currentCaretIndex;
            // Index 3 (the point) checks no radio button and leaves the previous one checked.
            set
            {
                currentCaretIndex = value;
                switch (value)
                {
                    case 0: HundredsColumn.IsChecked = true; break;
                    case 1: TensColumn.IsChecked = true; break;
                    case 2: UnitsColumn.IsChecked = true; break;
                    case 4: TenthsColumn.IsChecked = true; break;
                }
                // The box's Increment is bound to CaretConversion, so the step size must be
                // re-read whenever the column changes.
                OnPropertyChanged(new PropertyChangedEventArgs("CaretConversion"));
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentCaretIndex"));
            }
        }

        /// <summary>
        /// Step used by the up/down arrows for the selected column; the point (3) uses the same
        /// step as tenths, 0.1.
        /// </summary>
        public double CaretConversion
        {
            get
            {
                switch (currentCaretIndex)
                {
                    case 0: return 10.0;
                    case 1: return 10.0;
                    case 2: return 1.0;
                    case 3: return 0.1;
                    case 4: return 0.1;
                }
                return 0.1;
            }
        }

        public bool AOMInternalMode
        {
            get => aOMInternalMode;
            set { aOMInternalMode = value; OnPropertyChanged(new PropertyChangedEventArgs("AOMInternalMode")); }
        }

        /// <summary>
        /// Setter only; it exists to raise AOMColumnHeight so the AOM row opens or closes.
        /// </summary>
        public bool AOMAvailable
        {
            set { aOMAvailable = value; OnPropertyChanged(new PropertyChangedEventArgs("AOMColumnHeight")); }
        }

        /// <summary>
        /// A height of 0 hides the AOM group; 160 pixels shows it.
        /// </summary>
        public GridLength AOMColumnHeight
        {
            get
            {
                GridLength open = new GridLength(160);
                GridLength closed = new GridLength(0);

                if (aOMAvailable) 
                    return open;
                return closed;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Connect to tunable laser
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog works on the same connection object, so a link it opens raises
            // ConnectionEvent here too.
            connectDlg = new WPFLibrary.ConnectionFormUSBAware
            {
                Connection = Connection
            };
            connection.ConnectionEvent += connectDlg.Connection_Event;
            connectDlg.ShowDialog();
        }

        /// <summary>
        /// Open the command window.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void CommandButton_Click(object sender, RoutedEventArgs e)
        {
            if (Connected)
            {
                // A new window is made only when there is none or the last one was closed;
                // otherwise the open one is brought forward.
                if (commandDlg == null || !commandDlg.IsVisible)
                {
                    commandDlg = new CommandWindow();
                    commandDlg.InternalControl.Connect(connection);
                    commandDlg.InternalControl.IsProfileOptionAvailable = false;
                    // The console reports password entry so the poll loop can be paused meanwhile.
                    commandDlg.InternalControl.PasswordEntryEvent += PasswordEntry_EventHandler;
                    commandDlg.Show();
                }
                commandDlg.Focus();
            }                   
        }

        /// <summary>
        /// Open the Faults window.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void FaultButton_Click(object sender, RoutedEventArgs e)
        {
            if (connection.Connected)
            {
                if (faultDlg == null || !faultDlg.IsVisible)
                {
                    faultDlg = new FaultsListForm(connection);
                    faultDlg.Show();
                }
                // Faults are queried again on every click, including when the window is already
                // open.
                PopulateFaults(connection.GetString("?FINFO"));
                faultDlg.Focus();
            }
        }

        #region AOM Handlers

        /// <summary>
        /// Call this method when we start to change the transmission on the slider.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void PercentageTransmissionSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Stops the poll loop from raising Transmission while the thumb is dragged, which
            // would move it back under the mouse.
            transmissionBeingEdited = true;
        }

        /// <summary>
        /// Call this method when the transmission change has finished.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        /// <remarks>Only need to actually change the setting once we incremented - don't want it chattering changes while in flux.</remarks>
        private void PercentageTransmissionSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // The drive is sent once, on release, rather than for every intermediate slider value.
            if (Connected)
                connection.SendCommand("AOM:DRIVE=" + Transmission.ToString("F1", cultureUS));
            transmissionBeingEdited = false;
        }

        /// <summary>
        /// Prevent unneccessary updates.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void TransmissionTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            transmissionBeingEdited = true;
        }

        /// <summary>
        /// Enable updates again.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void TransmissionTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            transmissionBeingEdited = false;
        }

        /// <summary>
        /// This routine does the work that the binding can't quite do
        /// Update the transmission to laser and also keeps track of the caret position so the caret lines are kept in synch
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void TransmissionTextBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Connected)
                connection.SendCommand("AOM:DRIVE=" + Transmission.ToString("F1", cultureUS));

            // Moves the selected column one place right when it falls off shorter text, e.g.
            // "100.0" to "99.9" with index 0: 4 - (5 - 0) = -1, so index becomes 1 (tens).
            if (TransmissionTextBox.Text.Length - (5 - CurrentCaretIndex) < 0)
                CurrentCaretIndex++;
        }

        /// <summary>
        /// TransmissionTextBox_PreviewTextInput
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        /// <remarks>We need to use this to detect a keyboard return on the text box and do to change the laser drive</remarks>
        private void TransmissionTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            double d;

            // The Enter key arrives as "\r"; only text that parses to a value from 0 to 100 is
            // applied.
            if (e.Text == "\r")
                if (sender == TransmissionTextBox)
                    if (double.TryParse(TransmissionTextBox.Text, out d))
                        if (Convert.ToDouble(TransmissionTextBox.Text) <= 100 & Convert.ToDouble(TransmissionTextBox.Text) >= 0)
                        {
                            connection.SendCommand("AOM:DRIVE=" + Transmission.ToString("F1", cultureUS));
                            Transmission = Convert.ToDouble(TransmissionTextBox.Text);
                        }
        }

        /// <summary>
        /// Remember the column that is being editted.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void HundredsMarkerButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hundreds exist only when the text has five characters, e.g. "100.0"; marking the
            // event handled keeps the radio button unchecked.
            if (TransmissionTextBox.Text.Length < 5)
            {
                e.Handled = true;
                return;
            }
            CurrentCaretIndex = 0;
        }

        /// <summary>
        /// Remember the column that is being editted
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void TensMarkerButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tens need at least four characters, e.g. "10.0".
            if (TransmissionTextBox.Text.Length < 4)
            {
                e.Handled = true;
                return;
            }
            CurrentCaretIndex = 1;
        }

        /// <summary>
        /// Remember the column that is being editted
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void UnitsMarkerButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Units need three characters, as in "0.0".
            if (TransmissionTextBox.Text.Length < 3)
            {
                e.Handled = true;
                return;
            }
            CurrentCaretIndex = 2;
        }

        /// <summary>
        /// Remember the column that is being editted
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void TenthsMarkerButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            CurrentCaretIndex = 4;
        }

        /// <summary>
        /// Switch external/internal AOM control mode.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void TunableAOMMode_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // AOMInternalMode is true when the laser reports EXT other than 1, so this sends EXT=1
            // from internal mode and EXT=0 from external mode.
            if (Connected)
                connection.SendCommand("AOM:EXT=" + (AOMInternalMode ? "1" : "0"));
        }
        #endregion

        /// <summary>
        /// Toggle the laser on or off
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about routed event.</param>
        private void LaserEnableToggle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Sends the opposite of the last polled software keyswitch; the displayed state
            // follows on the next poll.
            if (Connected)
                connection.SendCommand("SKEY=" + (LaserSoftwareKeyswitch ? "0" : "1"));            
        }

        private void LaserThread(object stateInfo)
        {
            threadLaserRunning = true;
            Thread.CurrentThread.Name = "LaserThread";

            // Runs on a pool thread: it writes only the backing fields and leaves change
            // notification to UpdateFields on the UI thread.
            while (threadLaserRunning)
            {
                DateTime dt_start = DateTime.Now;
                if (Connected)
                {
                    if (!pauseGather)
                    {
                        #region Getting data
                        // The keyswitch counts as on only when the reply is exactly 1.
                        laserSoftwareKeyswitch = connection.GetInt("?SKEY") == 1 ? true : false;
                        // Any reply containing the character "1" counts as enabled.
                        laserKeyswitchString = connection.GetString("?HKEY").Contains("1") ? "Enabled" : "Disabled";
                        laserStatus = connection.GetString("?STATE");
                        // Case-insensitive, so "Fault" and "FAULT" both set the fault state.
                        faultState = laserStatus.ToUpper() == "FAULT" ? true : false;
                        currentPower = connection.GetFloat("?POWER").ToString("F1");

                        transmission = connection.GetFloat("?AOM:DRIVE");
                        // Inverted on purpose: EXT=1 means external control, so internal mode is
                        // false.
                        aOMInternalMode = connection.GetInt("?AOM:EXT") == 1 ? false : true;
                        #endregion
                    }
                }
                // Runs even when disconnected or paused, so the UI then re-shows the last values
                // read.
                UpdateFields();

                TimeSpan worker_time = DateTime.Now - dt_start;
                // Sleeps the rest of the period, e.g. 300 ms of queries gives a 700 ms sleep.
                if (gathererPeriod > worker_time.Milliseconds)
                {
                    Thread.Sleep(gathererPeriod - worker_time.Milliseconds);
                }
            }
            threadLaserRunning = false;
        }

        /// <summary>
        /// This is used to update the fields in a thread safe manner.
        /// </summary>
        private void UpdateFields()
        {
            /* Check to see if the calling thread is the same thread that created the WPF element.
               The Dispatcher.CheckAccess method returns true if the calling thread is allowed to 
               access this object (the Dispatcher), if not it is usually best to treat the failed 
               call as an error. If CheckAccess returns false all you have to do queue a Delegate method 
               back onto the correct thread.*/

            if (!this.Dispatcher.CheckAccess())
            {
                /* This creates your WorkerCallBack as a delegate */
                PopulateFieldsSignature WorkerCallBack = UpdateFields;

                /* Invokes the delegate through the threads dispatcher */
                this.Dispatcher.Invoke(WorkerCallBack);
            }
            else
            {
                /* Since this call originated from this thread, update like normal */
                OnPropertyChanged(new PropertyChangedEventArgs("LaserSoftwareKeyswitch"));
                // Each name raised here must match a bound property, because the poll thread
                // bypasses the property setters.
                OnPropertyChanged(new PropertyChangedEventArgs("LaserKeyswitchString"));
                OnPropertyChanged(new PropertyChangedEventArgs("LaserStatus"));
                OnPropertyChanged(new PropertyChangedEventArgs("FaultState"));
                OnPropertyChanged(new PropertyChangedEventArgs("FaultButtonVisibility"));
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentPower"));

                // Suppressed during editing so a poll does not overwrite what the user is typing
                // or dragging.
                if (!transmissionBeingEdited)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("Transmission"));
                    OnPropertyChanged(new PropertyChangedEventArgs("TransmissionReadout"));
                }
                OnPropertyChanged(new PropertyChangedEventArgs("AOMInternalMode"));

                // While a fault is active and the window is open, the list is re-read every poll
                // cycle on the UI thread.
                if (faultDlg != null && faultDlg.IsVisible && faultState)
                    PopulateFaults(connection.GetString("?FINFO"));
            }
        }

        /// <summary>
        /// Generic serial port changed event.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="e">Information about connection event.</param>
        private void ConnectionEventHandler(object sender, GenericConnectionClass.ConnectionEventArgs e)
        {
            // ConnectionEvent may be raised off the UI thread; NewConnection marshals itself onto
            // it.
            NewConnection();
            OnPropertyChanged(new PropertyChangedEventArgs("connection.IsOpen"));
        }

        /// <summary>
        /// Threadsafe stuff.
        /// </summary>
        private void NewConnection()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                /* This creates your WorkerCallBack as a delegate */
                NewConnectionSignature WorkerCallBack = NewConnection;

                /* Invokes the delegate through the threads dispatcher,  Always use BeginInvoke, never Invoke */
                this.Dispatcher.BeginInvoke(WorkerCallBack);
            }
            else
            {
                /* Since this call originated from this thread, update like normal */
                Connected = connection.Connected;
                if (Connected)
                {
                    Thread.Sleep(50);
                    // Queries run on the UI thread, so the window is blocked until the laser
                    // replies.
                    WindowTitle = "AxonGUI V" + GUIProductVersion + " - Laser Serial Number: " + connection.GetInt("?SYS:SN");
                    // Any AOM type other than "NONE", in any case, shows the AOM group.
                    AOMAvailable = connection.GetString("?AOM:TYPE").ToUpper() == "NONE" ? false : true;
                }
                else
                {
                    WindowTitle = "AxonGUI V" + GUIProductVersion + " - No Connection";
                }
            }
        }

        /// <summary>
        /// Disable the gathering and control of information during the time we are entering/changing a password.
        /// </summary>
        /// <param name="sender">Source of event.</param>
        /// <param name="args">Event information.</param>
        private void PasswordEntry_EventHandler(object sender, WPFLibrary.GenericCommandControl.PasswordEntryEventArgs args)
        {
            pauseGather = args.PasswordEntryStart;
            Thread.Sleep(100);  // wait for the laser thread to pause before allowing commands
        }

        /// <summary>
        /// Parse the fault information returned by the laser into the faults window.
        /// Each line holds tab separated fields; lines whose first field is a numeric fault code
        /// are added with that code and the fourth field as the description.
        /// </summary>
        /// <param name="faultString">Fault information, one fault per line, fields separated by tabs.</param>
        private void PopulateFaults(string faultString)
        {
            // Splitting on '\r' and '\n' separately turns "\r\n" into an empty line; its first
            // field does not parse as a number and is skipped.
            string[] lines = faultString.Split(new[] { '\r', '\n' });
            // Cleared first so the list holds only the faults in the latest reply.
            faultDlg.FaultList.Clear();
            foreach (string line in lines)
            {
                string[] values = line.Split(new[] { '\t' });
                if (values.Length != 0)
                {
                    int code = 0;
                    // The code is kept as the original text, e.g. "012" stays "012" and is not
                    // shown as 12.
                    if (int.TryParse(values[0], out code))
                        faultDlg.FaultList.Add(values[0], values[3]);
                }
            }
            faultDlg.RefreshList();
        }
    }
}
