/*
 * Provides a terminal-style command line for a device connection, together with a tree of the
 * device's commands that is read from the device and polled for live values. The TextBox holds the
 * history, while the line being typed is kept separately in nextCommand. The preview key and text
 * handlers copy each edit into it, Enter sends it through the port, and DrawDisplay rewrites only
 * the trailing line or the reply block from that state. Connect must run before typing or
 * RunQuery, because it sets the port, the history list and the flag that lets the tree be built.
 * The tree is built on a thread-pool thread, handed to the UI thread, and a second thread then
 * re-reads the selected module every half second.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommsLibrary;
using Xceed.Wpf.Toolkit;
using MessageBox = System.Windows.MessageBox;

namespace WPFLibrary
{
    /// <summary>
    /// Interaction logic for GenericCommandControl.xaml
    /// </summary>
    public partial class GenericCommandControl : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bindable properties below; each setter that raises
        /// PropertyChanged lets the XAML bindings refresh, since DataContext is this control.
        /// </summary>
        private bool iscommandTreeAvailable = true;
        private bool iscommandTreeVisible = false;
        private bool isProfileOptionAvailable = true;
        /// <summary>
        /// The same collection instance is cleared and refilled by the tree code, so bindings to it
        /// stay attached across refreshes.
        /// </summary>
        private ObservableCollection<Module> commandTree = new ObservableCollection<Module>();

        private string moduleReply = "";
        /// <summary>
        /// Writes are skipped once eventLogOK turns false in the constructor, so a machine without
        /// the source or rights still runs the control.
        /// </summary>
        private EventLog theEventLog = new EventLog();
        private bool eventLogOK = true;
        /// <summary>
        /// Set by a mouse-down on the tree; read by the readout thread, the context-menu handlers
        /// and IsCopyToCommandLineOptionAvailable.
        /// </summary>
        private Module clickedModule;

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; every bindable setter in this
        /// class routes through here.
        /// </summary>
        protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public bool IsCommandTreeAvailable
        {
            get => iscommandTreeAvailable;
            set
            {
                iscommandTreeAvailable = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsCommandTreeAvailable"));
            }
        }

        /// <summary>
        /// Showing the tree starts a rebuild, and the two derived properties are re-announced
        /// because their getters depend on iscommandTreeVisible.
        /// </summary>
        public bool IsCommandTreeVisible
        {
            get => iscommandTreeVisible;
            set
            {
                iscommandTreeVisible = value;
                if(value)
                    RefreshCommandTree();
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsCommandTreeVisible"));
                // IsCommandTreeAvailableAngle and CommandTreeColumnWidth have no setters, so these
                // notifications are the only way their bound values refresh.
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCommandTreeAvailableAngle)));
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(CommandTreeColumnWidth)));
            }
        }

        /// <summary>
        /// Gives 90 when the tree is shown and -90 when hidden.
        /// </summary>
        public double IsCommandTreeAvailableAngle => iscommandTreeVisible ? 90 : -90;

        public GridLength CommandTreeColumnWidth
        {
            get
            {
                GridLength maximum = new GridLength(200, GridUnitType.Pixel);
                // The one-argument GridLength constructor also uses pixel units, so the column is
                // 200 pixels when the tree is available and shown, and 30 pixels otherwise.
                GridLength minimum = new GridLength(30);

                if (IsCommandTreeAvailable)
                {
                    return iscommandTreeVisible ? maximum : minimum;
                }
                else
                    return minimum;
            }
        }

        public bool IsProfileOptionAvailable
        {
            get => isProfileOptionAvailable;
            set
            {
                isProfileOptionAvailable = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("IsProfileOptionAvailable"));
            }
        }

        /// <summary>
        /// We only allow copies to the command line if the clicked item has a command component (not just a query
        /// component)
        /// </summary>
        public bool IsCopyToCommandLineOptionAvailable
        {
            get
            {
                // Re-evaluated by the UI only when CommandTreeView_PreviewMouseDown raises its
                // change notification.
                if (clickedModule != null)
                    return (clickedModule.HasParameter && clickedModule.Command.IsCommand);
                else
                    return false;
            }
        }

        public ObservableCollection<Module> CommandTree
        {
            get => commandTree;
            // Replacing the collection raises no change notification, so bindings keep the old
            // instance.
            set
            {
                commandTree = value;
            }
        } 

        /// <summary>
        /// Written by the readout thread from a pool thread every 500 ms with the latest value of
        /// the clicked module.
        /// </summary>
        public string ModuleReply
        {
            get => moduleReply;
            set
            {
                moduleReply = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ModuleReply"));
            }
        }

        public Module ClickedModule => clickedModule;

        /// <summary>
        /// While true, the readout loop keeps running but skips its device reads.
        /// </summary>
        public bool CommandTreeThreadPause
        {
            get => commandTreeThreadPause;
            set => commandTreeThreadPause = value;
        }

        /// <summary>
        /// Raised with true just before an ACCESS=SERVICE or ACCESS=FACTORY command is sent, and
        /// with false after the following password line has been sent.
        /// </summary>
        public delegate void PasswordEntryEventSignature(object sender, PasswordEntryEventArgs args);
        public event PasswordEntryEventSignature PasswordEntryEvent;
        public class PasswordEntryEventArgs : EventArgs
        {
            public bool PasswordEntryStart = false;

            public PasswordEntryEventArgs(bool PasswordEntryState)
            {
                PasswordEntryStart = PasswordEntryState;
            }
        }

        public delegate void AddToProfileEventSignature(object sender, AddToProfileEventArgs args);
        /// <summary>
        /// Raised with either the text selected on the command line or the clicked module's
        /// CommandPath; without a subscriber, a message box is shown instead.
        /// </summary>
        public event AddToProfileEventSignature AddToProfileEvent;
        public class AddToProfileEventArgs : EventArgs
        {
            public string SelectedText = string.Empty;

            public AddToProfileEventArgs(string text)
            {
                SelectedText = text;
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


        public GenericCommandControl()
        {
            // The event ID passed to WriteEntry must fit in 0 to 65535, so the process ID is used
            // only within that range; otherwise, or on a SecurityException, logging is turned off
            // for the control's life.
            theEventLog.Source = "CoherentGLAEventSource";
            try
            {
                Process myProcess = Process.GetCurrentProcess();

                if ((myProcess.Id > 0) && (myProcess.Id < 65535))
                    theEventLog.WriteEntry("Opening GenericCommandControl object.", EventLogEntryType.Information
                        , myProcess.Id, 0);
                else
                    eventLogOK = false;
            }
            catch (System.Security.SecurityException)
            {
                eventLogOK = false;
            }
            finally
            {
                // In the finally block, the XAML is loaded even when the log write fails;
                // exceptions other than SecurityException still propagate afterwards.
                InitializeComponent();
            }

            // Binds the XAML to this control's own properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Resets the command-line state for a new connection; must precede typing, RunQuery and
        /// tree refreshes, because previousCommands and the tree flag are set only here.
        /// </summary>
        public void Connect(GenericConnectionClass pt)
        {
            port = pt;
            // Writes the prompt after any earlier text, so a reconnect continues the existing
            // transcript.
            if (port != null)
                textBox.Text += port.PromptText + " ";

            textBox.SelectionStart = textBox.Text.Length;
            textBox.ScrollToEnd();
            textBox.Focus();

            // History starts with one empty entry. Enter inserts commands in front of it, so
            // pressing Down past the newest command returns to a blank line.
            previousCommands = new List<string>();
            previousCommands.Add("");
            previousCommandIndex = 0;
            nextCommand = string.Empty;
            // Permits one tree build; PopulateCommandStructure clears it, so later refreshes do
            // nothing until the next Connect.
            okToPopulateCommandTree = true;

            if (IsCommandTreeVisible)
                RefreshCommandTree();
        }

        /// <summary>
        /// A useful function to allow a 3rd party control to fetch the behaviour of the command 
        /// prompt when presented with a query (without needing to manipulate the command line)
        /// </summary>
        /// <param name="query">The query to be run.</param>
        public void RunQuery(string query)
        {
            // A carriage return is appended to match what Enter sends from the keyboard.
            nextCommand = query + "\r";
            string thisReply = string.Empty;
            // When disconnected the reply stays empty, so DrawDisplay redraws the current line
            // instead of a reply block.
            if (port.Connected)
                thisReply = port.GetString(nextCommand);
            // Unlike Enter, this adds the query after the empty entry at the end of history and
            // points the index at it, so Up starts from this query.
            previousCommands.Add(nextCommand);
            previousCommandIndex = previousCommands.Count - 1;
            passwordEntry = false;
            nextCommand = "";
            theReply = thisReply;
            // The query is not echoed, so only the prompt and the reply appear, followed by a
            // fresh prompt.
            DrawDisplay();
        }

        /// <summary>
        /// Refresh the command tree
        /// </summary>
        public void RefreshCommandTree()
        {
            if (okToPopulateCommandTree)
            {
                // Tells any running readout loop to exit; the 550 ms sleep is longer than that
                // loop's 500 ms period, so it sees the flag before the tree is emptied. This
                // blocks the caller, which is the UI thread when the change comes from
                // IsCommandTreeVisible.
                commandTreeThreadRunning = false;
                Thread.Sleep(550);
                CommandTree.Clear();
                // The build runs off the UI thread; its result reaches CommandTree through
                // UpdateControls.
                ThreadPool.QueueUserWorkItem(new WaitCallback(CommandTreePopulateThread));
            }
        }

        private void textBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if ((port != null) && port.Connected)
            {
                // Only a plain Ctrl chord goes to the paste branch; any other modifier set,
                // including Ctrl+Shift, takes the editing path.
                if (e.KeyboardDevice.Modifiers != ModifierKeys.Control)
                {
                    int position = 0;
                    int ntb = 0;
                    int ecl = 0;
                    switch (e.Key)
                    {
                        // Pressing the 'Back' key to delete a character
                        case Key.Back:
                            position = textBox.CaretIndex;

                            // The caret is mapped into nextCommand by counting characters to its
                            // right, since the edited command always sits at the end of the text.
                            if (nextCommand.Length > 0)
                            {
                                ntb = textBox.Text.Length - textBox.CaretIndex; // Number of chars to right of cursor
                                // Both branches equal Length-1-ntb, the index left of the caret.
                                // For "ABCD" with the caret between B and C, ntb=2 and ecl=1, so
                                // 'B' is removed.
                                ecl = ntb == 0 ? nextCommand.Length - 1 : nextCommand.Length - 1 - ntb;
                                if (ecl >= 0)
                                {
                                    // ntb equal to the command length means the caret is at the
                                    // start of the command, so nothing is deleted and the prompt
                                    // cannot be erased.
                                    if (ntb != nextCommand.Length)
                                    {
                                        nextCommand = nextCommand.Remove(ecl, 1);
                                        DrawDisplay();
                                        // DrawDisplay moves the caret to the end, so it is
                                        // restored one place left of where it was.
                                        textBox.CaretIndex = position - 1;
                                    }
                                }
                            }
                            // Always handled, so the TextBox never deletes anything on its own;
                            // only the redraw changes the text.
                            e.Handled = true;
                            break;

                        // Pressing the 'Delete' key to delete a character
                        case Key.Delete:
                            position = textBox.CaretIndex;

                            if (nextCommand.Length > 0)
                            {
                                ntb = textBox.Text.Length - textBox.CaretIndex; // Number of chars to right of cursor
                                // ecl+1 equals Length-ntb, the index right of the caret. For
                                // "ABCD" with ntb=2 that is 2, so 'C' goes; with the caret at the
                                // end, the index equals Length and nothing is removed.
                                ecl = nextCommand.Length - 1 - ntb;
                                if ((ecl + 1 >= 0) && (ecl + 1 < nextCommand.Length))
                                    nextCommand = nextCommand.Remove(ecl + 1, 1);
                            }

                            DrawDisplay();
                            // Restores the caret that the redraw moved to the end.
                            textBox.CaretIndex = position;
                            e.Handled = true;
                            break;

                        case Key.Up:
                            if (!passwordEntry)
                            {
                                // The index is -1 only before Connect, which leaves history
                                // browsing off until then.
                                if ((previousCommandIndex != -1) && (previousCommandIndex >= 0))
                                {
                                    // Stops at the oldest entry rather than wrapping.
                                    if (previousCommandIndex != 0)
                                        previousCommandIndex--;
                                    nextCommand = previousCommands[previousCommandIndex];
                                    DrawDisplay();
                                }
                            }
                            e.Handled = true;
                            break;

                        case Key.Down:
                            if (!passwordEntry)
                            {
                                // Moves toward the last entry, which after Connect is the empty
                                // line, and stops there.
                                if ((previousCommandIndex != -1) && (previousCommandIndex <= previousCommands.Count - 1))
                                {
                                    if (previousCommandIndex != (previousCommands.Count - 1))
                                        previousCommandIndex++;
                                    nextCommand = previousCommands[previousCommandIndex];
                                    DrawDisplay();
                                }
                            }
                            e.Handled = true;
                            break;

                        case Key.Left:
                            if (!passwordEntry)
                            {
                                ntb = textBox.Text.Length - textBox.CaretIndex; // Number of chars to right of cursor
                                // Blocks Left only when the caret is already at the command's
                                // first character, so it cannot enter the prompt; other keys are
                                // left to the TextBox.
                                if (ntb == nextCommand.Length)
                                    e.Handled = true;
                            }
                            break;


                        case Key.Space:

                            ntb = textBox.Text.Length - textBox.CaretIndex; // Number of chars to right of cursor
                            // Space is mirrored into nextCommand here and left unhandled, so the
                            // TextBox still draws the space itself.
                            ecl = nextCommand.Length - ntb;


                            // A caret left of the command (ecl negative) appends the space to the
                            // end instead.
                            if (ecl >= 0)
                                nextCommand = nextCommand.Insert(ecl, " ");
                            else
                                nextCommand += " ";
                            break;
                    }
                }
                else
                {
                    // Ctrl is pressed
                    if (e.Key == Key.V)
                    {
                        // Paste replaces the whole command; marking the key handled keeps the
                        // TextBox from pasting a second copy.
                        MenuItem_Click_Paste(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                }
            }
            else
                nextCommand = "Not Connected\n\r";
        }

        private void textBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if ((port != null) && port.Connected)
            {
                // Look out for the <enter> key which gets sent on its own.
                if (e.Text == "\r")
                {
                    // The text of a password line is masked in the log.
                    if (eventLogOK)
                        theEventLog.WriteEntry("GenericCommandControl. User entered: " + (passwordEntry ? "**********" : nextCommand), EventLogEntryType.Information
                            , Process.GetCurrentProcess().Id, 0);

                    // Before an access command is sent, the heartbeat is stopped and subscribers
                    // learn that password entry is starting.
                    if (nextCommand.ToUpper().Contains("ACCESS=SERVICE") ||
                        nextCommand.ToUpper().Contains("ACCESS=FACTORY"))
                    {
                        port.UseHeartbeat = false;
                        if (PasswordEntryEvent != null)
                            PasswordEntryEvent(this, new PasswordEntryEventArgs(true));
                    }

                    // Sends the command and waits for the device reply as a string.
                    string thisReply = port.GetString(nextCommand);

                    // Inserting at Count-1 keeps the empty entry last; the index then points at
                    // that empty entry, so the next Up shows this command.
                    previousCommands.Insert(previousCommands.Count - 1, nextCommand);
                    previousCommandIndex = previousCommands.Count - 1;

                    if (nextCommand.ToUpper().Contains("ACCESS=SERVICE") ||
                        nextCommand.ToUpper().Contains("ACCESS=FACTORY"))
                    {
                        // Makes the next Enter line a password; DrawDisplay then ends the reply
                        // with a "PASS> " line.
                        passwordEntry = true;
                        theReply = nextCommand + " " + thisReply;
                    }
                    else
                    {
                        if (passwordEntry)
                        {
                            // Count-2 is the entry inserted just above, which is the password, so
                            // it is dropped from history.
                            previousCommands.Remove(previousCommands[previousCommands.Count - 2]);
                            previousCommandIndex = previousCommands.Count - 1;

                            // If the device echoes the password, every occurrence in the reply is
                            // masked before display.
                            if (nextCommand.Length > 0 && thisReply.Contains(nextCommand))
                                thisReply = thisReply.Replace(nextCommand, "**********");

                            theReply = thisReply;

                            if (PasswordEntryEvent != null)
                                PasswordEntryEvent(this, new PasswordEntryEventArgs(false));

                            // resume the heartbeat
                            port.UseHeartbeat = true;
                        }
                        else
                        {
                            theReply = nextCommand + " " + thisReply;
                        }
                        passwordEntry = false;
                    }

                    // The reply is drawn from theReply, and the empty nextCommand starts the next
                    // line.
                    nextCommand = "";
                    DrawDisplay();
                }
                else if (passwordEntry)
                {
                    // Password characters are appended, ignoring the caret; handling the event
                    // keeps the real character off screen, and DrawDisplay shows one asterisk per
                    // character.
                    nextCommand += e.Text;
                    e.Handled = true;
                    DrawDisplay();
                }

                else // Not firstkey, not CR.
                {
                    // Locate the point where the cursor is, with a view to inserting the text at that
                    // point in the nextCommand
                    int ntb = textBox.Text.Length - textBox.CaretIndex; // Number of chars to right of cursor
                    // For "ABCD" with the caret after B, ntb=2 and ecl=2, so typing X gives
                    // "ABXCD"; the event stays unhandled, so the TextBox draws the X in the same
                    // place.
                    int ecl = nextCommand.Length - ntb; // Equivalent position in existing command line

                    if (ecl >= 0)
                        nextCommand = nextCommand.Insert(ecl, e.Text);
                    else
                        nextCommand += e.Text;
                }
            }
        }

        /// <summary>
        /// Have a look at the current scroll bar position, the text block and the input box, then 
        /// draw the display accordingly.
        /// </summary>
        private void DrawDisplay()
        {
            string textToAdd = "";
            string portPrompt = "";

            // Without a live connection the prompt is omitted from every line drawn here.
            if ((port != null) && port.Connected)
                portPrompt = port.PromptText + " ";


            int chopstart; // Beginning of deletion region
            // While a password line is shown, everything from the last "PASS> " onward is
            // replaced; otherwise everything after the last line break, or the whole text when
            // there is none.
            if (passwordEntryInProgress)
                chopstart = textBox.Text.LastIndexOf("PASS> ");
            else
            {
                chopstart = textBox.Text.LastIndexOf("\r\n");
                chopstart = chopstart != -1 ? chopstart + 2 : 0;
            }

            // Removes the line being rebuilt; earlier transcript lines are never touched.
            textBox.Text = textBox.Text.Remove(chopstart, textBox.Text.Length-chopstart);


            // A pending reply replaces the typed line with the prompt, echo and reply, then starts
            // a new line. With prompt text P, typing VER and getting 1.0 turns "P VER" into "P VER
            // 1.0", a line break, and "P ".
            if (theReply != "")
            {
                // After an access command, the new line is "PASS> " instead of a prompt, and the
                // flag tells the next redraw where that line begins.
                if (passwordEntry)
                {
                    textToAdd = portPrompt + theReply + "\r\nPASS> ";
                    passwordEntryInProgress = true;
                }
                else
                {
                    textToAdd = portPrompt + theReply + "\r\n" + portPrompt;
                    passwordEntryInProgress = false;
                }
            }
            else
            {
                // With no reply pending, only the current line is redrawn from nextCommand.
                if (passwordEntry)
                {
                    string passwordLine = String.Empty;
                    // One asterisk per character, so the password's length is visible but not its
                    // content.
                    for (int i = 0; i < nextCommand.Length; i++)
                        passwordLine += "*";
                    textToAdd = "PASS> " + passwordLine;
                }
                else
                {
                    textToAdd = portPrompt + nextCommand;
                    passwordEntryInProgress = false;
                }
            }


            textBox.Text += textToAdd;

            // Keeps the view and caret at the end, where new input belongs.
            textBox.SelectionStart = textBox.Text.Length;
            textBox.ScrollToEnd();

            // Cleared so each reply is drawn once; later redraws only show the current line.
            theReply = "";
        }

        public delegate void UpdateControlsSignature();
        /// <summary>
        /// CommandTree is bound to the UI, so filling it must happen on the dispatcher thread; when
        /// called from the build thread, this re-invokes itself there and blocks until it finishes.
        /// </summary>
        private void UpdateControls()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                UpdateControlsSignature d = new UpdateControlsSignature(UpdateControls);
                this.Dispatcher.Invoke(d);
            }
            else
            {
                foreach (Module m in interimCommandList)
                {
                    CommandTree.Add(m);
                }


                // The readout thread starts only when the tree has at least one module.
                if (CommandTree.Count > 0)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CommandTreeReadoutThread));
                }
                
            }
        }

        /// <summary>
        /// Stays null until Connect; handlers check it before use.
        /// </summary>
        private GenericConnectionClass port = null;
        /// <summary>
        /// The command being typed, kept in step with the text after the prompt by the key
        /// handlers.
        /// </summary>
        private string nextCommand = "";
        /// <summary>
        /// A reply waiting to be drawn; DrawDisplay consumes and clears it.
        /// </summary>
        private string theReply = "";
        private List<string> previousCommands;
        private int previousCommandIndex = -1;
        /// <summary>
        /// True from an access command's reply until the password line is entered.
        /// </summary>
        private bool passwordEntry = false;
        /// <summary>
        /// True while the displayed text ends with a "PASS&gt; " line; DrawDisplay uses it to
        /// locate the line to replace.
        /// </summary>
        private bool passwordEntryInProgress = false;
        private bool okToPopulateCommandTree = false;
        /// <summary>
        /// Loop condition of the readout thread; RefreshCommandTree clears it to stop the loop.
        /// </summary>
        public bool commandTreeThreadRunning = false;
        /// <summary>
        /// Prevents a second build from starting while one is still running.
        /// </summary>
        public bool populateCommandTreeThreadRunning = false;
        private bool commandTreeThreadPause = false;
        /// <summary>
        /// Handoff of the built tree from the build thread to UpdateControls on the UI thread.
        /// </summary>
        private List<Module> interimCommandList;


        /// <summary>
        /// Populate Command structure does exactly what it says on the tin: it reads the command
        /// table from the connected device and builds the module tree from it.
        /// </summary>
        private List<Module> PopulateCommandStructure()
        {
            // Each line of the table is tab-separated with the path first; relevantLines is shared
            // with GetModules and is reset here.
            List<Module> _list;
            string _parameters = "";
            relevantLines.Clear();


            port.GetParam("?SYS:CMDTSV", out _parameters);
            
            string[] _lines = _parameters.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            List<string> _amendedLines = new List<string>();
            foreach (string thisLine in _lines)
            {
                // Adjacent indices become a nested BIT level, so "A[4][8]" is read as
                // "A[4]:BIT[8]" and GetModules creates a child per bit.
                if (thisLine.Contains("]["))
                {
                    _amendedLines.Add(thisLine.Replace("][", "]:BIT["));
                }
                else
                    _amendedLines.Add(thisLine);
            }
            _lines = _amendedLines.ToArray();

            // Do some pre-amble need to cut out those lines which are NOT for the command interface
            List<string> _linesToProcess = new List<string>();

            // Lines without a colon are dropped before filtering.
            foreach (string _string in _lines)
            {
                if (_string.Contains(":"))
                    _linesToProcess.Add(_string);
            }

            foreach (string _string in _linesToProcess)
            {
                // Entries under SYS and FS, queried or not, are kept out of the tree.
                if (!(_string.ToUpper().StartsWith("?SYS")) &&
                    !(_string.ToUpper().StartsWith("SYS")) &&
                    !(_string.ToUpper().StartsWith("?FS")) &&
                    !(_string.ToUpper().StartsWith("FS")))
                    _relevantLinesAdd(_string);
            }

            if (relevantLines.Count > 0)
            {
                List<Module> tl1 = new List<Module>();
                // A placeholder parent whose Path "Root" makes GetModules accept every line at the
                // top level.
                Module module = new Module();
                module.Path = "Root";

                tl1.Add(module);

                _list = GetModules(tl1);
            }
            else
                _list = new List<Module>();


            // Ends the permission given by Connect, so the table is read only once per connection.
            okToPopulateCommandTree = false;
            return _list;
        }

        private void _relevantLinesAdd(string line)
        {
            relevantLines.Add(line);
        }

        /// <summary>
        /// Builds children for each given parent by scanning all relevant lines for paths under it,
        /// then recurses into each new child, so every level rescans the full line list.
        /// </summary>
        private List<Module> GetModules(List<Module> currentMods)
        {
            List<Module> currentModules = new List<Module>();

            foreach (Module module in currentMods)
            {
                foreach (string command in relevantLines)
                {

                    // Look for the command
                    string _remainingString = command.TrimStart(new Char[] { '?' });
                    // The root matches every line. Deeper levels match lines whose path, without
                    // its leading '?', starts with this module's Path followed by ':'. The child
                    // string drops that Path and its ':'.
                    if ((_remainingString.StartsWith(module.Path + ":")) || (module.Path == "Root"))
                    {

                        // The path relative to this parent: for parent Path "A", the line
                        // "?A:B:C\t..." gives "B:C\t...".
                        string _childString;

                        // Case where we are still on the root
                        if (module.Path == "Root")
                        {
                            _childString = _remainingString;

                        }
                        else
                            _childString = _remainingString.Substring(module.Path.Length + 1, _remainingString.Length - (module.Path.Length + 1));

                        // Now we split the resulting string into its constituent parts to determine what information was appended in this
                        // line
                        string[] tokens = _childString.Split(new char[] { '\t' });

                        // Only lines with exactly six tab-separated fields produce a module; any
                        // other line is ignored.
                        if (tokens.Length == 6)
                        {
                            // The first segment names the direct child; deeper segments are
                            // handled when recursing into it.
                            string[] moduleBreakdown = tokens[0].Split(new char[] { ':' });

                            int j = command.IndexOf('\t');
                            // Starts at the first tab, so it begins with an empty field;
                            // CreateCommandQuery therefore reads the fields from index 1.
                            string _parameterDescription = command.Substring(j, command.Length - j);

                            // True when only one segment remains (or the first and last match), so
                            // a CommandQuery is attached only at the end of a path.
                            bool _isCommand = moduleBreakdown[0] == moduleBreakdown[moduleBreakdown.Length - 1];

                            // Try to find it in the currents modules. If we cant, then we add it to the list
                            if (!currentModules.Exists(x => x.Name == moduleBreakdown[0]))
                            {
                                // A segment such as "NAME[4]" or "NAME[4]=" expands into NAME[0]
                                // to NAME[3].
                                if (moduleBreakdown[0].Contains("["))
                                {
                                    // Find how much to increment by - this is partly hard coded, but we dont just assume there will be one digit
                                    string[] strings = moduleBreakdown[0].Split(new char[] { '[' });
                                    string strings2 = strings[1].TrimEnd(new char[] { '=' });
                                    string strings3 = strings2.TrimEnd(new char[] { ']' });
                                    // The count is the text between '[' and ']', after a trailing
                                    // '=' and ']' are stripped.
                                    int i = Convert.ToInt32(strings3);

                                    for (int j1 = 0; j1 < i; j1++)
                                    {
                                        List<Module> newDiveLink = new List<Module>();
                                        Module m = new Module();
                                        string name1 = moduleBreakdown[0].Substring(0, moduleBreakdown[0].IndexOf('['));
                                        string name2 = name1.TrimEnd(new char[] { '=' });

                                        m.Name = name2 + '[' + j1.ToString() + ']';
                                        // Every expanded instance gets the unexpanded segment as
                                        // its Path, so all of them match the same child lines;
                                        // only Name and CommandPath carry the index.
                                        m.Path = module.Path == "Root" ? moduleBreakdown[0] : module.Path + ":" + moduleBreakdown[0];

                                        // Cope with the exceptional case where an index, rather than a name, is returned
                                        // by the path.
                                        if (m.Name.StartsWith("BIT"))
                                        {
                                            // A BIT level is appended directly to its parent's
                                            // CommandPath, so under "A[2]" the bits become
                                            // "A[2][0]", "A[2][1]" and so on.
                                            m.CommandPath = module.CommandPath + m.Name.TrimStart(new Char[] { 'B', 'I', 'T' });
                                        }
                                        else
                                            m.CommandPath = module.Path == "Root" ? m.Name : module.CommandPath + ":" + m.Name;

                                        if (_isCommand)
                                        {
                                            m.HasParameter = true;
                                            m.Command = CreateCommandQuery(_parameterDescription, command.StartsWith("?"), moduleBreakdown[0].EndsWith("="), out string _internalDescription);
                                            m.Description = _internalDescription;
                                        }

                                        // The check at the top compares the unexpanded segment,
                                        // which never equals an expanded name, so duplicates from
                                        // later lines with the same prefix are caught here.
                                        if (!currentModules.Exists(x => x.Name == m.Name))
                                        {
                                            newDiveLink.Add(m);
                                            // Each instance recurses with its own single-item
                                            // list, so its children get its indexed CommandPath.
                                            m.Children = GetModules(newDiveLink);
                                            currentModules.Add(m);
                                        }
                                    }
                                }
                                else
                                {
                                    Module m = new Module();
                                    // A trailing '=' is removed from the display name, but at the
                                    // root Path and CommandPath keep the raw segment.
                                    string name = moduleBreakdown[0].TrimEnd(new char[] { '=' });
                                    m.Name = name;

                                    if (module.Path == "Root")
                                        m.Path = m.CommandPath = moduleBreakdown[0];
                                    else
                                    {
                                        m.Path = module.Path + ":" + moduleBreakdown[0];

                                        // Cope with the exceptional case where an index, rather than a name, is returned
                                        // by the path e.g. BIT[3]
                                        if (m.Name.StartsWith("BIT"))
                                        {
                                            m.CommandPath = module.CommandPath + m.Name.TrimStart(new Char[] { 'B', 'I', 'T' });
                                        }
                                        else
                                            m.CommandPath = module.CommandPath + ":" + m.Name;
                                    }

                                    if(_isCommand)
                                    {
                                        m.HasParameter = true;
                                        // A leading '?' on the full line marks a query, and a
                                        // trailing '=' on the segment marks a settable command;
                                        // one line can be both.
                                        m.Command = CreateCommandQuery(_parameterDescription, command.StartsWith("?"), moduleBreakdown[0].EndsWith("="), out string _internalDescription);
                                        m.Description = _internalDescription;
                                    }

                                    List<Module> newDiveLink = new List<Module>();
                                    newDiveLink.Add(m);

                                    // Recursion stops when no line extends this Path, which yields
                                    // an empty child list.
                                    m.Children = GetModules(newDiveLink);

                                    currentModules.Add(m);
                                }
                            }

                        }
                    }
                }
            }

            // Names are unique within the returned list; later lines for an existing name add
            // nothing at this level.
            return currentModules;
        }

        /// <summary>
        /// Fields run from index 1: type code, maximum, minimum, a value passed through as the last
        /// CommandQuery argument, and the description returned in desc.
        /// </summary>
        private CommandQuery CreateCommandQuery(string paramDescriptors, bool isQuery, bool isCommand, out string desc)
        {
            string[] token = paramDescriptors.Split(new char[] { '\t' });

            // An unknown type code leaves integer; unparsed limits leave the range 0 to 1.
            DataTypes _thistype = DataTypes.integerType;
            double _min = 0;
            double _max = 1;

            // Only "f", "n", "s" and "i" are recognised.
            switch (token[1])
            {
                case "f":
                    _thistype = DataTypes.floatType;
                    break;
                case "n":
                    _thistype = DataTypes.noType;
                    break;
                case "s":
                    _thistype = DataTypes.stringType;
                    break;
                case "i":
                    _thistype = DataTypes.integerType;
                    break;
            }

            // Assign the min and max values from the strings.

            if (double.TryParse(token[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double i))
                _max = i;
            else
            {
                // "inf" and "-inf" are mapped explicitly; any other unparsed text keeps the
                // default.
                if (token[2] == "-inf")
                    _max = double.NegativeInfinity;
                if (token[2] == "inf")
                    _max = double.PositiveInfinity;
            }

            if (double.TryParse(token[3], NumberStyles.Float, CultureInfo.InvariantCulture, out i))
                _min = i;
            else
            {
                if (token[3] == "-inf")
                    _min = double.NegativeInfinity;
                if (token[3] == "inf")
                    _min = double.PositiveInfinity;
            }

            desc = token[5];

            // The maximum is passed before the minimum.
            return new CommandQuery(isQuery, isCommand, _thistype, _max, _min, token[4]);
        }


        /// <summary>
        /// A thread for the population of the command tree: it builds the command structure and then
        /// hands it to the controls, which start the readout thread.
        /// </summary>
        /// <param name="infoState"></param>
        private void CommandTreePopulateThread(object infoState)
        {
            Thread.CurrentThread.Name = "CommandTreePopulateThread";
            // Guards against an overlapping build; this flag is the only guard.
            if (!populateCommandTreeThreadRunning)
            {
                populateCommandTreeThreadRunning = true;
                interimCommandList = PopulateCommandStructure();
                // Blocks until the UI thread has filled CommandTree and started the readout
                // thread, so the flag is cleared only after the handoff.
                UpdateControls();
                populateCommandTreeThreadRunning = false;
            }
        }

        /// <summary>
        ///  This thread spends all of its time doing readback from whatever item is currently selected in the command tree, and
        ///  displaying it in a text field.
        /// </summary>
        /// <param name="infoState"></param>
        private void CommandTreeReadoutThread(object infoState)
        {
            // Set here at startup; RefreshCommandTree clears it to end the loop.
            commandTreeThreadRunning = true;
            Thread.CurrentThread.Name = "CommandTreeReadoutThread";
            while (commandTreeThreadRunning)
            {
                // Modules without a parameter, or with one that cannot be queried, show "No data".
                if (clickedModule != null && clickedModule.HasParameter && clickedModule.Command.IsQuery)
                {
                    // Reads are skipped during password entry so polling does not interleave with
                    // the login exchange, and skipped when paused; ModuleReply then keeps its last
                    // value.
                    if (!passwordEntry && !CommandTreeThreadPause)
                    {
                        // Queries the module's full command path with '?' prepended, for example
                        // "?A[2][3]".
                        port.GetParam("?" + clickedModule.CommandPath, out string getValue);

                        ModuleReply = getValue;
                    }
                }
                else
                    ModuleReply = "No data";
                // This 500 ms period is what the 550 ms wait in RefreshCommandTree is sized
                // against.
                Thread.Sleep(500);
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            string selectedText = string.Empty;

            // Expects the item to sit directly in a ContextMenu opened on a TextBox; any other
            // placement makes these casts throw.
            selectedText = ((System.Windows.Controls.TextBox)((System.Windows.Controls.ContextMenu)((
                System.Windows.Controls.MenuItem)e.Source).Parent).PlacementTarget).SelectedText;

            if (AddToProfileEvent != null)
                AddToProfileEvent(this, new AddToProfileEventArgs(selectedText));
            else
                MessageBox.Show("Sorry! You cannot add a parameter to the current profile. Please activate a user defined profile.");
        }

        private void MenuItem_Click_Paste(object sender, RoutedEventArgs e)
        {
            // Replaces the whole command rather than inserting at the caret. Ctrl+V is marked
            // handled, so the TextBox does not paste as well; the line is redrawn here.
            nextCommand = System.Windows.Clipboard.GetText();
            DrawDisplay();
        }


        private List<string> relevantLines = new List<string>();


        /// <summary>
        /// Set the command tree item on a mouse click as the current item.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommandTreeView_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The data context in the original source is not always a module, which would cause an
            // invalid cast exception. Checking it beforehand doesn't hurt.

            if (!(((FrameworkElement)e.OriginalSource).DataContext is Module)) return;
            
            // The type check above already ensures a Module; this block leaves clickedModule
            // unchanged if the cast fails anyway.
            try
            {
                clickedModule = (Module)((FrameworkElement)e.OriginalSource).DataContext;
            }
            catch
            {
            }
            // Lets the copy-to-command-line menu item re-read its availability for the new
            // selection.
            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsCopyToCommandLineOptionAvailable)));
        }

        private void MenuItem_AddToProfile_Click(object sender, RoutedEventArgs e)
        {
            // Sends the clicked module's CommandPath, so a module must have been clicked before
            // this menu item is used.
            if (AddToProfileEvent != null)
                AddToProfileEvent(this, new AddToProfileEventArgs(clickedModule.CommandPath));
            else
                MessageBox.Show("Sorry! You cannot add a parameter to the current profile. Please activate a user defined profile.");
        }

        private void MenuItem_AddToCommandLine_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the typed command with the module's path followed by '=', such as "A:B=",
            // ready for a value to be typed; other modules leave the line as it is.
            if ((clickedModule.HasParameter) && (clickedModule.Command.IsCommand))
                nextCommand = clickedModule.CommandPath + (clickedModule.Command.IsCommand ? "=" : "");

            DrawDisplay();
        }
    }
}
