/*
 * A script editor window that builds an ordered list of delay, command and comment steps, loads
 * and saves them as tab-separated .script files, and runs them on a thread-pool thread. The Run
 * button either queues ScriptThread with a start index and loop count, or clears scriptRunning to
 * ask it to stop. The worker checks that flag only between steps, so a step already running always
 * finishes. threadBusy stays true from queuing until the worker has written its last log line,
 * which keeps a second run from starting over a stopping one. Each run builds a log path from
 * RootPath, logFileName and the device serial number, and every step appends to that file through
 * Execute.
 */
namespace ChameleonDiscoveryGUI
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    using CommsLibrary;

    /// <summary>
    /// Interaction logic for ScriptForm.xaml
    /// </summary>
    public partial class ScriptForm : Window, INotifyPropertyChanged
    {
        Device port;

        /// <summary>
        /// Used as the default name in the save dialog; after a run it holds the log path built by
        /// ScriptThread.
        /// </summary>
        string FilePath = "Empty";
        string logFileName = string.Empty;
        /// <summary>
        /// Cleared by the stop prompt or by closing the window; the worker reads it between steps
        /// and between passes.
        /// </summary>
        volatile bool scriptRunning;
        /// <summary>
        /// Set when a run is queued and cleared only as the worker's final step, so it stays true
        /// while a stopped script finishes its current step.
        /// </summary>
        volatile bool threadBusy;

        private ObservableCollection<ScriptNode> theItems = new ObservableCollection<ScriptNode>();
        public ObservableCollection<ScriptNode> TheItems
        {
            get
            {
                return theItems;
            }
            set
            {
                theItems = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TheItems"));
            }
        }

        private bool repeatScript;
        public bool RepeatScript
        {
            get
            {
                return repeatScript;
            }
            set
            {
                repeatScript = value;
                OnPropertyChanged(new PropertyChangedEventArgs("RepeatScript"));
            }
        }

        private string loopString = String.Empty;
        public string LoopString
        {
            get
            {
                return loopString;
            }
            set
            {
                loopString = value;
                OnPropertyChanged(new PropertyChangedEventArgs("LoopString"));
            }
        }

        /// <summary>
        /// Reset to 0 before each run and advanced by the worker after each full pass.
        /// </summary>
        int loopCount;
        string RootPath;
        bool installedOnTouchscreen;

        #region constructor
        /// <summary>
        /// Initializes a new instance of the ScriptForm class.
        /// </summary>
        public ScriptForm(Device _port, string path, bool touchScreen)
        {
            InitializeComponent();
            DataContext = this;

            port = _port;
            installedOnTouchscreen = touchScreen;
            RootPath = path;
            Title = "Script Manager";

            statusTextBox.Content = "Idle";
        }
        #endregion

        #region overriden event methods
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only asks the worker to stop; closing does not wait for it to finish.
            scriptRunning = false;
        }
        #endregion

        #region script thread
        /// <summary>
        /// Lets ToggleRunStatus re-invoke itself on the UI thread.
        /// </summary>
        public delegate void ToggleSignature(bool onoff);
        /// <summary>
        /// Executes all script commands in the built script in order
        /// </summary>
        /// <param name="stateInfo">
        /// object array = { firstScriptExecutionIndex, numberOfLoops }
        /// </param>
        void ScriptThread(object stateInfo)
        {
            // The state is the boxed {scriptStart, numLoops} pair queued by runButton_Click, in
            // that order.
            object[] info = stateInfo as object[];
            int scriptStart = (int)info[0];
            int loopEnd = (int)info[1];
            // Now get rid of the old one.
            if (logFileName.EndsWith(".script"))
            {
                // Drops the seven-character ".script" suffix before the serial number is appended.
                logFileName = logFileName.Substring(0, logFileName.Length - 7);
            }
            string tmp = "";
            // When the device answers and the reply does not contain "Error", the reply is added
            // as a serial number; for a reply of 1234 with no earlier name the log becomes "script
            // for SN 1234". Otherwise the name falls back to "script.log" below.
            if(port.GetParam("?HSN", out tmp))
            {
                if (!tmp.Contains("Error"))
                {
                    if (logFileName == "")
                    {
                        logFileName = "script";
                    }
                    logFileName = logFileName + " for SN " + tmp;
                }
            }

            // Prefix the file name with the root path.
            FilePath = RootPath;

            if (logFileName == "")
            {
                logFileName = "script.log";
            }
            FilePath += "\\" + logFileName;
            WriteToLog(FilePath, "Type\tTime\tMilliseconds\tCommand\tReply");

            // Without RepeatScript the loop runs loopEnd passes; an empty repeat box gives loopEnd
            // 0, so no pass runs and the log records a stop at loop 0. With RepeatScript it runs
            // until stopped.
            while (scriptRunning && (RepeatScript || (!RepeatScript && loopCount < loopEnd)))
            {
                // Shows a 1-based pass number, so loopCount 0 displays "Loop 1".
                LoopString = "Loop " + (loopCount+1).ToString();
                // Use linq to select the selected through last step and call execute
                // on all of them.
                List<ScriptNode> steps = Dispatcher.Invoke(() => TheItems.Skip(scriptStart).ToList());
                // The steps are copied on the UI thread at the start of each pass, so edits made
                // to the list while running take effect on the next pass.
                foreach (var anode in steps)
                {
                    // Check for stop button pressed.
                    if(!scriptRunning)
                    {
                        // Stop is seen only here, between steps; the step in progress completes
                        // first.
                        break;
                    }
                    anode.Execute(FilePath);
                }
                // Only the first pass starts at the selected step: with start 3 and two loops,
                // pass one runs steps 3 onward and pass two runs every step.
                scriptStart = 0;
                loopCount++;
            }
            // A user stop leaves scriptRunning false; a run that used up its loops leaves it true.
            if(!scriptRunning)
            {
                WriteToLog(FilePath, "Script Stopped by user");
            }
            else
            {
                WriteToLog(FilePath, "Script Stopped at Loop:" + loopCount.ToString());
            }
            scriptRunning = false;
            ToggleRunStatus(false);
            LoopString = string.Empty;
            // Cleared last so a new run cannot be queued until the status labels and loop text are
            // reset.
            threadBusy = false;
        }

        /// <summary>
        /// Toggles the running status labels
        /// </summary>
        /// <param name="SetRunning">
        /// True to start run status, False to start completed status
        /// </param>
        private void ToggleRunStatus(bool SetRunning)
        {
            // Callable from the worker: off the UI thread it re-enters itself through
            // Dispatcher.Invoke and waits for the labels to change.
            if (!Dispatcher.CheckAccess())
            {
                object[] parms = new object[] { SetRunning };
                Dispatcher.Invoke(new ToggleSignature(ToggleRunStatus), parms);
            }
            else
            {
                if (SetRunning)
                {
                    runButton.Content           = "Stop";
                    statusTextBox.Content   = "Script Running";
                }
                else
                {
                    runButton.Content           = "Run";
                    statusTextBox.Content   = "Stopped";
                }
            }
        }

        /// <summary>
        /// Opens the file in append mode, creating it if absent, for each line; any failure is
        /// swallowed so logging never raises into the script run.
        /// </summary>
        public static void WriteToLog(string logFileName, string text)
        {
            try
            {
                StreamWriter sw = new StreamWriter(logFileName, true);
                sw.WriteLine(text);
                sw.Close();
                sw.Dispose();
            }
            catch
            {
            }
        }
        #endregion

        #region events

        #region event buttons
        
        // These events need to add ScriptNodes to the data set
        private void delayButton_Click(object sender, RoutedEventArgs e)
        {
            // The node is added only when the dialog returns true; the entered number becomes the
            // delay, which the label gives in seconds.
            TextForm frm = new TextForm(installedOnTouchscreen);
            frm.Title = "Edit delay";
            frm.textBoxLabel.Content = "Delay(secs):";
            frm.requireFloat = false;
            frm.requireNumber = true;
            frm.floatNumber = 0;

            if (frm.ShowDialog() == true)
            {
                DelayScriptNode sn = new DelayScriptNode();
                sn.delay = frm.number;
                TheItems.Add(sn);
            }
        }

        private void commandButton_Click(object sender, RoutedEventArgs e)
        {
            TextForm frm = new TextForm(installedOnTouchscreen);
            frm.Title = "Edit Command";
            frm.textBoxLabel.Content = "Command:";
            frm.requireFloat = false;
            frm.requireNumber = false;
            frm.floatNumber = 0;

            if (frm.ShowDialog() == true)
            {
                // The command node keeps the device so it can send its step when executed.
                CommandScriptNode sn = new CommandScriptNode(port);
                sn.ScriptStep = frm.editText;
                TheItems.Add(sn);
            }
        }

        private void commentButton_Click(object sender, RoutedEventArgs e)
        {
            TextForm frm = new TextForm(installedOnTouchscreen);
            frm.Title = "Edit Comment";
            frm.textBoxLabel.Content = "Comment:";
            frm.requireFloat = false;
            frm.requireNumber = false;
            frm.floatNumber = 0;

            if (frm.ShowDialog() == true)
            {
                // The comment will be in the "result" column so that the "command"
                // can be blank since it is not used.
                CommentScriptNode sn = new CommentScriptNode();
                sn.ScriptStep = "Comment";
                sn.Result = frm.editText;
                TheItems.Add(sn);
            }
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            // With no selection the cast yields null and nothing is removed.
            TheItems.Remove((ScriptNode)scriptDataGrid.SelectedItem);
        }

        private void upButton_Click(object sender, RoutedEventArgs e)
        {
            // We cannot move the item up if we're at the first item
            if (scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem) > 0)
            {
                TheItems.Move(scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem),
                    scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem) - 1 );
            }
        }

        private void downButton_Click(object sender, RoutedEventArgs e)
        {
            // We cannot move the item down if we're at the last item
            if (scriptDataGrid.SelectedItem != null &&
                scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem) != TheItems.Count - 1)
            {
                TheItems.Move(scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem),
                    scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem) + 1 );
            }
        }

        private void runButton_Click(object sender, RoutedEventArgs e)
        {
            int scriptStart = 0;    // index to start executing the script at (0 means from the beginning)
            int numLoops = 1;       // number of times to repeat the given script

            // If no scripts are currently running , then we can execute the script.
            if (!scriptRunning)
            {
                // A stop has been requested but the worker is still finishing, so the click is
                // ignored.
                if (threadBusy)
                {
                    return;
                }
                // Status shows running before the start-point prompt is answered.
                ToggleRunStatus(true);
                if (scriptDataGrid.SelectedItem != null)
                {
                    MessageBoxResult buttonPressed = MessageBox.Show("Do you want to start from the selected script step?",
                        "Script Message",
                        MessageBoxButton.YesNo);
                    // Yes clears every step's Result, including comment text held there, and
                    // starts at the selected row; No runs from step 0 and keeps old results.
                    if (buttonPressed == MessageBoxResult.Yes)
                    {
                        foreach (ScriptNode scriptNode in TheItems)
                        {
                            scriptNode.Result = string.Empty;
                        }
                        scriptStart = scriptDataGrid.Items.IndexOf(scriptDataGrid.SelectedItem);
                    }
                    else if (buttonPressed == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }
                loopCount = 0;
                try
                {
                    // TryParse does not throw; on text it cannot read it sets numLoops to 0 rather
                    // than keeping 1.
                    int.TryParse(repeatTextBox.Text, out numLoops);
                }
                catch
                {
                    numLoops = 1;
                }
                scriptRunning = true;
                threadBusy = true;
                // The boxed order must match the casts at the top of ScriptThread.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ScriptThread), new Object[] {scriptStart, numLoops});
            }
            else
            {
                // Ask the user if they want to stop running
                MessageBoxResult dialogResult = MessageBox.Show("Do you want to stop this script?",
                        "Stopping Script",
                        MessageBoxButton.YesNo);
                if (dialogResult == MessageBoxResult.Yes)
                {
                    // This only flags the worker; it writes the stop line and clears threadBusy
                    // when it reaches the next check.
                    scriptRunning = false;
                    ToggleRunStatus(false);
                }
            }
        }

        private void openButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog theDialog = new OpenFileDialog();
            theDialog.Filter = "Scripts (*.script)|*.script";
            theDialog.FilterIndex = 1;
            theDialog.RestoreDirectory = true;

            // Pressing 'OK'
            if (theDialog.ShowDialog() == true)
            {
                // The current script is discarded before reading. Each line is a type and a value
                // separated by a tab, such as "Delay" then 2.5; reading stops at the first line
                // that does not fit, keeping the steps read before it.
                TheItems.Clear();
                StreamReader sr = new StreamReader(theDialog.FileName);
                string tmpStr = sr.ReadLine();
                int lineNumber = 1;
                double tmpdelay;
                bool validFormat = true;
                while(tmpStr != null && validFormat != false)
                {
                    string[] lineFields = tmpStr.Split('\t');
                    // A Delay line whose value does not parse as a double counts as invalid and
                    // ends the load.
                    if(lineFields[0] == "Delay" && lineFields.GetUpperBound(0) >= 1
                        && double.TryParse(lineFields[1], out tmpdelay))
                    {
                        DelayScriptNode sn = new DelayScriptNode();
                        sn.delay = tmpdelay;
                        TheItems.Add(sn);
                    }
                    else if(lineFields[0] == "Command" && lineFields.GetUpperBound(0) >= 1)
                    {
                        CommandScriptNode sn = new CommandScriptNode(port);
                        sn.ScriptStep = lineFields[1];
                        TheItems.Add(sn);
                    }
                    else if(lineFields[0] == "Comment" && lineFields.GetUpperBound(0) >= 1)
                    {
                        CommentScriptNode sn = new CommentScriptNode();
                        sn.ScriptStep = "Comment";
                        sn.Result = lineFields[1];
                        TheItems.Add(sn);
                    }
                    else
                    {
                        validFormat = false;
                    }
                    lineNumber++;
                    tmpStr = sr.ReadLine();
                }
                sr.Close();
                sr.Dispose();
            }
        }

        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog d = new SaveFileDialog();
            d.Filter = "Scripts (*.script)|*.script";
            d.FilterIndex = 1;
            // Seeds the dialog with FilePath, which is "Empty" before any run and the last log
            // path after one.
            d.FileName = FilePath;
            d.RestoreDirectory = true;

            // Pressing 'OK'
            if (d.ShowDialog() == true)
            {
                // Each node writes itself through Save. The file is not cleared here first. A
                // failed write stops the save and is shown.
                try
                {
                    foreach (ScriptNode scriptNode in TheItems)
                    {
                        scriptNode.Save(d.FileName);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        // Handle the repeat number text box parameters input
        private void repeatTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text passes only if made of uppercase letters, digits, '.' or '_'; anything
            // else is marked handled and never reaches the box.
            string logFileNameRegex = @"^([A-Z0-9]*[._]*?)*$";
            Regex re = new Regex(logFileNameRegex);
            if (!re.IsMatch(e.Text))
            {
                e.Handled = true;
            }
        }

        #region component events

        // Limit the maximum number of script execution loops to be 5 digits
        private void repeatTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int number = 0;
            try
            {
                // Text too long for an int parses as 0, so it is not clamped here.
                int.TryParse(repeatTextBox.Text, out number);
            }
            catch
            {
                // keep the loop count 
            }

            // Typing 123456 sets the text to 99999, which raises TextChanged once more and then
            // passes.
            if (number > 99999)
            {
                repeatTextBox.Text = "99999";
            }
        }
        #endregion
        #endregion

        #region run mouse-over events
        /// <summary>
        /// Does not do anything.
        /// </summary>
        private void run_MouseCellEnter(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region property changed event implementation
        /// <summary>
        /// Checks for subscribers first, since the event is null when nothing is bound.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
