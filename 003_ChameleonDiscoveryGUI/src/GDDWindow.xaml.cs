/*
 * Provides a WPF window for viewing and editing the GDD curves held on a laser reached through a
 * ChameleonPort. On load it lists the curves from the laser, samples the laser's maximum GDD every
 * 20 nm across the tunable range on a worker thread, polls the wavelength-tuning status, and
 * watches for disconnection. Selecting a curve tells the laser to use it and loads its points into
 * CurvePoints, which the grid and chart bind to. Grid edits pass through paired focus, key and
 * focus-loss handlers that share editedRowIndex, oldCellValue and targetCell, and are then
 * reordered by wavelength and redrawn by CurvePointsLimiter. Saving rewrites the whole curve on
 * the laser and reads every point back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using CommsLibrary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using Abt.Controls.SciChart.Model.DataSeries;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// Interaction logic for GDDWindow.xaml
    /// </summary>
    public partial class GDDWindow : Window, INotifyPropertyChanged
    {
        private const int FineIncrements = 1;
        private const int CoarseIncrements = 100;

        /// <summary>
        /// Laser connection used for every query and command in the window; set once in the
        /// constructor.
        /// </summary>
        private ChameleonPort port;
        /// <summary>
        /// Read by RefreshGDDStatus to decide whether the edited row shows as tuning.
        /// </summary>
        private bool GDDtuning;
        /// <summary>
        /// Set true on load and false when the window closes.
        /// </summary>
        private bool GDDThreadRunning;
        /// <summary>
        /// Last tuning state read from ?TS by the polling loop; any nonzero reply counts as tuning.
        /// </summary>
        private bool Wavelengthtuning;
        /// <summary>
        /// Keeps WavelengthTuningThread looping; clearing it on close lets the loop end after its
        /// current pass.
        /// </summary>
        private bool WavelengthThreadRunning;
        /// <summary>
        /// Set as soon as any grid cell gets keyboard focus, even if nothing is typed, and cleared
        /// after a save or a save prompt; it triggers the prompts on curve switch and on close.
        /// </summary>
        private bool tableAltered;
        /// <summary>
        /// Raised by the GDD key handlers so the tuning LED lights briefly even when the laser
        /// reports no tuning; the polling loop clears it.
        /// </summary>
        private bool keyFeedback;
        /// <summary>
        /// Tunable wavelength range read from the laser at construction; it bounds wavelength edits
        /// and the max-GDD sampling.
        /// </summary>
        private int wavelengthMax;
        private int wavelengthMin;
        /// <summary>
        /// Sampled maximum GDD keyed by wavelength, filled every 20 nm by PopulateMaxGDDPoints and
        /// read by CurvePointsLimiter.
        /// </summary>
        private Dictionary<int, int> localMaxGDDCopy = new Dictionary<int, int>();
        /// <summary>
        /// Grid row whose cell last received focus; stays -1 until the first cell is focused.
        /// </summary>
        private int editedRowIndex = -1;
        /// <summary>
        /// Selection index captured before a click changes it, so unsaved edits are saved to the
        /// curve they belong to.
        /// </summary>
        private int oldCurveSelection;
        /// <summary>
        /// Last focused cell; its column header decides which column the selection handler puts
        /// back into edit mode.
        /// </summary>
        private DataGridCell targetCell;
        /// <summary>
        /// Value of the edited cell when it gained focus, restored when the new entry is rejected.
        /// </summary>
        private int oldCellValue;
        private List<string> theCurves = new List<string>();
        private List<CurvePoint> curvePoints;
        private bool updating;
        private bool tableAutoTune;
        /// <summary>
        /// Chart data for the current curve, rebuilt from the rows by CurvePointsLimiter.
        /// </summary>
        private XyDataSeries<int, int> CurveSeries = new XyDataSeries<int, int>();
        /// <summary>
        /// Chart data for the sampled maximum GDD across the tunable range.
        /// </summary>
        private XyDataSeries<int, int> maxGDDSeries = new XyDataSeries<int, int>();

        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Reads the tunable range before binding, so the max-GDD sampling and wavelength checks
        /// have limits from the start.
        /// </summary>
        public GDDWindow(ChameleonPort pt)
        {
            InitializeComponent();
            port = pt;
            port.GetParam("?TMAX", out wavelengthMax);
            port.GetParam("?TMIN", out wavelengthMin);            
            // Binding to the window itself lets the XAML reach TheCurves, CurvePoints, Updating
            // and TableAutoTune.
            DataContext = this;
        }
#region Event Handlers
        // The window load event handler
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The curve list is filled on the UI thread first; setting its selection loads the
            // points of the laser's active curve.
            RefreshCurvesList();
            // Max-GDD sampling runs on the thread pool because each GetMaxGDD call sleeps at least
            // 50 ms and the range may need dozens of calls.
            ThreadPool.QueueUserWorkItem(PopulateMaxGDDPoints);
            GDDThreadRunning = true;
            ThreadPool.QueueUserWorkItem(GDDTuningThread);
            // The flag is set before the work item is queued so the polling loop's first check
            // already sees it as true.
            WavelengthThreadRunning = true;
            ThreadPool.QueueUserWorkItem(WavelengthTuningThread);
            // Unsubscribed again in theWindow_Closing.
            port.ConnectionEvent += port_DisconnectionEvent;
        }
               
        // Method to handle the Laser Disconnection event.
        void port_DisconnectionEvent(object sender, ChameleonPort.ConnectionEventArgs args)
        {
            // A false State means the laser is gone; CloseWindow marshals the close to the UI
            // thread because the event may arrive on another thread.
            if (!args.State)
            {
                CloseWindow();
            }
        }

        // delegate definition to allow the window to be closed from a non-UI thread
        public delegate void ClosingWindowSignature();
        private void CloseWindow()
        {
            // Off the UI thread the method re-invokes itself through the dispatcher and waits, so
            // Close always runs on the UI thread.
            if (!Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                ClosingWindowSignature d = CloseWindow;
                Dispatcher.Invoke(d, new object[] { });
            }
            else
            {
                this.Close();
            }
        }

        // The window closing event handler
        private void theWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The prompt appears only while connected, since saving needs the port; a Yes writes
            // the table to the currently selected curve.
            if (tableAltered && port.Connected)
            {
                MessageBoxResult result = MessageBox.Show("You have made alterations to the current curve table.\r\nDo you want to save these changes to the laser?", 
                    "Curve Changed", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                {
                    SaveCurrentCurvePointsToLaser(CurvesListBox.SelectedIndex);
                }
                tableAltered = false;
            }
            // Clearing the flags ends the polling loop on its next check, and unsubscribing stops
            // a later disconnection from calling Close on this window.
            GDDThreadRunning = false;
            WavelengthThreadRunning = false;
            port.ConnectionEvent -= port_DisconnectionEvent;
        }

        // The thread for updating the GDD tuning status
        private void GDDTuningThread(object stateInfo)
        {
        }

        // delegate definition - makes it easier to call up against a dispatcher thread
        public delegate void RefreshGDDStatusSignature();
        /// <summary>
        /// Re-invokes itself on the dispatcher when called from another thread; while tuning only
        /// the edited row is marked, otherwise every row is cleared.
        /// </summary>
        private void RefreshGDDStatus()
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returs true if you're on the dispatcher thread
            {
                RefreshGDDStatusSignature d = RefreshGDDStatus;
                Dispatcher.Invoke(d, new object[] { });
            }
            else
            {
                if (GDDtuning)
                {
                    if (editedRowIndex != -1)
                        CurvePoints[editedRowIndex].GDDIsTuning = true;
                }
                else
                {
                    foreach (CurvePoint point in CurvePoints)
                        point.GDDIsTuning = false;
                }
            }
        }

        // The thread for updating the Wavelength tuning status
        private void WavelengthTuningThread(object stateInfo)
        {
            // Polls ?TS every 200 ms while connected; when keyFeedback is set it refreshes once
            // with the LED on, waits 50 ms, clears the flag and refreshes again, giving a short
            // flash per key commit.
            while (WavelengthThreadRunning)
            {
                if (port.Connected)
                {
                    int tempTuning = 0;
                    port.GetParam("?TS", out tempTuning);
                    Wavelengthtuning = (tempTuning == 0) ? false : true;
                    RefreshWavelengthStatus();
                    if (keyFeedback)
                    {
                        Thread.Sleep(50);
                        keyFeedback = false;
                        RefreshWavelengthStatus();
                    }
                }
                // The sleep also runs while disconnected, so the loop idles at 200 ms rather than
                // spinning.
                Thread.Sleep(200);
            }
        }

        // delegate definition - makes it easier to call up against a dispatcher thread
        public delegate void RefreshWavelengthStatusSignature();
        private void RefreshWavelengthStatus()
        {
            if (!Dispatcher.CheckAccess()) // CheckAccess returs true if you're on the dispatcher thread
            {
                RefreshWavelengthStatusSignature d = RefreshWavelengthStatus;
                Dispatcher.Invoke(d, new object[] {});
            }
            else
            {
                // Either a real tune or a recent key commit shows orange.
                if (Wavelengthtuning || keyFeedback)
                    TuningStatusLED.LEDColor = LEDUserControl.LEDUserControlColor.Orange;
                else
                    TuningStatusLED.LEDColor = LEDUserControl.LEDUserControlColor.Off;
            }
        }
        
        // Handler for the mouse going down on the list
        private void CurvesListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Runs before the click changes the selection, so oldCurveSelection still holds the
            // curve whose table is on screen.
            this.oldCurveSelection = CurvesListBox.SelectedIndex;
        }

        // Handler for list item selection changed
        private void CurvesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 is ignored. The order matters: unsaved edits are offered for the old
            // curve first, a BLANK curve is offered a name, then the laser is switched and the new
            // points are loaded and enabled or disabled.
            if (CurvesListBox.SelectedIndex != -1)
            {                
                // pop up a message box for the user if there are unsaved changes
                if (this.tableAltered)
                {
                    MessageBoxResult result = MessageBox.Show("You have made alterations to the current curve table.\r\n" +
                        "Do you want to save these changes to the laser?", "Curve Changed", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                        SaveCurrentCurvePointsToLaser(this.oldCurveSelection);
                    this.tableAltered = false;
                }
                this.RenameCurve(false);
                // select the curve on the laser 
                port.SendCommand("GDDCURVE=" + CurvesListBox.SelectedIndex.ToString());
                // populate the curve points list and grid
                this.PopulateCurvePoints(CurvesListBox.SelectedIndex);
                // disable the table from changing
                this.CurveNameChecker();
                this.oldCurveSelection = CurvesListBox.SelectedIndex;
            }
        }

        // Handler for the refresh button menu click
        private void RefreshList_Click(object sender, RoutedEventArgs e)
        {
            // Reloading the list resets the selection from the laser, then the points are reloaded
            // for that selection.
            this.RefreshCurvesList();
            this.PopulateCurvePoints(CurvesListBox.SelectedIndex);
        }

        // Handler for the renaming a curve button menu click
        private void RenameCurveButton_Click(object sender, RoutedEventArgs e)
        {
            // don't rename the 'ZERO' curve
            if (CurvesListBox.SelectedIndex != 0)
            {
                // Passing true skips the BLANK-only check, so any curve but index 0 can be
                // renamed.
                this.RenameCurve(true);
            }
            else
            {
                MessageBox.Show("The ZERO curve cannot be renamed. Please make another selection.");
            }
        }

        // Handler for the deleting a curve button menu click
        private void DeleteCurveButton_Click(object sender, RoutedEventArgs e)
        {
            // don't delete the 'ZERO' curve
            if (CurvesListBox.SelectedIndex != 0)
            {
                // The curve is cleared on the laser by its list index, and the list is reread to
                // show the new names.
                port.SendCommand("DELCURVE=" + CurvesListBox.SelectedIndex.ToString());
                this.RefreshCurvesList();
            }
            else
            {
                MessageBox.Show("The ZERO curve cannot be deleted. Please make another selection.");
            }
        }

        // handler for the 'Send' button
        private void SendCurve_button_Click(object sender, RoutedEventArgs e)
        {
            // Writes the grid to the curve currently selected in the list.
            this.SaveCurrentCurvePointsToLaser(CurvesListBox.SelectedIndex);
        }
        
        // Handler for the grid selection changing.
        private void PointsDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Any selection change snaps the current cell back to the edited row, column 1 when
            // the last focused cell was in the GDD column and column 0 otherwise, then reopens
            // editing there.
            if (this.targetCell != null && this.targetCell.Column.Header.ToString() == "GDD")
            {
                PointsDataGrid.CurrentCell = new DataGridCellInfo(PointsDataGrid.Items[editedRowIndex], PointsDataGrid.Columns[1]);
            }
            else
            {
                PointsDataGrid.CurrentCell = new DataGridCellInfo(PointsDataGrid.Items[editedRowIndex], PointsDataGrid.Columns[0]);
            }
            PointsDataGrid.BeginEdit();
        }

        // A handler for the GDD cell getting keyboard focus
        private void GDDCell_GotKeyboardFocus(object sender, KeyboardEventArgs e)
        {
            // Focus alone marks the table altered. The row's MaxGDD is fetched from the laser for
            // its wavelength, which also clamps GDD through the MaxGDD setter before oldCellValue
            // is captured.
            this.tableAltered = true;
            this.targetCell = sender as DataGridCell;           
            this.editedRowIndex = CurvePoints.IndexOf((CurvePoint)PointsDataGrid.CurrentItem);
            CurvePoints[editedRowIndex].MaxGDD = this.GetMaxGDD(CurvePoints[editedRowIndex].Wavelength);
            this.oldCellValue = CurvePoints[editedRowIndex].GDD;
        }

        // A handler for the GDD cell losing keyboard focus
        private void GDDCell_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            int temp;
            // Text that is not an integer restores the value held at focus; an entry above the
            // row's MaxGDD is also restored rather than clamped.
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (!int.TryParse(((TextBox)((DataGridCell)sender).Content).Text, out temp))
                {
                    CurvePoints[editedRowIndex].GDD = oldCellValue;
                    return;
                }
            }
            if (CurvePoints[editedRowIndex].GDD > CurvePoints[editedRowIndex].MaxGDD)
            {
                CurvePoints[editedRowIndex].GDD = oldCellValue;
            }
        }

        // A handler for until the GDD is committed in some way
        private void GDDCell_KeyUp_Event(object sender, KeyEventArgs e)
        {
            // Up and Down step the digit left of the caret by 10^(length - caret); for "1250" with
            // the caret at 2 the step is 100, giving 1350. Results below zero leave the text
            // unchanged, results above MaxGDD become MaxGDD. When the length changes, as with 999
            // plus 1 becoming 1000, the caret moves one place to stay on the same digit.
            if (((DataGridCell)sender).Content is TextBox && ((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
            {
                TextBox tb = (TextBox)((DataGridCell)sender).Content;
                int val;
                int tempCaret = tb.CaretIndex;
                int tempLength = tb.Text.Length;
                if (int.TryParse(tb.Text, out val))
                {
                    if (e.Key == Key.Up && tb.CaretIndex != 0)
                    {
                        val += (int)Math.Pow(10, (tb.Text.Length - tb.CaretIndex));
                    }
                    if (e.Key == Key.Down && tb.CaretIndex != 0)
                    {
                        val -= (int)Math.Pow(10, (tb.Text.Length - tb.CaretIndex));
                    }
                    
                    if (val >= 0 && val <= CurvePoints[editedRowIndex].MaxGDD)
                        tb.Text = val.ToString();
                    
                    if (val > CurvePoints[editedRowIndex].MaxGDD)
                        tb.Text = CurvePoints[editedRowIndex].MaxGDD.ToString();
                    
                    if (tb.Text.Length == tempLength)
                    {
                        tb.CaretIndex = tempCaret;
                    }
                    else if (tb.Text.Length > tempLength && tempCaret != tb.Text.Length)
                    {
                        tb.CaretIndex = tempCaret + 1;
                    }
                    else if (tb.Text.Length < tempLength && tempCaret != 0)
                    {
                        tb.CaretIndex = tempCaret - 1;
                    }

                    // With auto-tune on, an arrow step sends the row's bound GDD to the laser; the
                    // LED feedback is raised only when a step happened, which needs a caret past
                    // position 0.
                    if (e.Key == Key.Up || e.Key == Key.Down)
                    {
                        if (tableAutoTune)
                        {
                            port.SendCommand("GDD=" + CurvePoints[editedRowIndex].GDD.ToString());
                            if (tempCaret != 0)
                                keyFeedback = true;
                        }        
                    }
                    
                    // The chart is rebuilt from the rows and reassigned to the chart so it
                    // redraws.
                    this.CurvePointsLimiter();
                    GDDSeries.DataSeries = CurveSeries;
                }
            }           
        }

        // A handler for the GDD cell keyboard key down event
        private void GDDCell_KeyDown_Event(object sender, KeyEventArgs e)
        {
            if (((DataGridCell)sender).Content is TextBox && ((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
            {
                // A row without a wavelength accepts no key but Tab, so GDD cannot be typed for a
                // blank point.
                if (CurvePoints[editedRowIndex].Wavelength == 0)
                {
                    if (e.Key != Key.Tab)                       
                        e.Handled = true;
                    return;
                }
                // commit the GDD via keyboard return key
                if (e.Key == Key.Return)
                {
                    // Return sends the GDD only with auto-tune on, but always flashes the LED;
                    // marking the key handled keeps the grid from committing and moving to the
                    // next row.
                    if (tableAutoTune)
                    {
                        port.SendCommand("GDD=" + CurvePoints[editedRowIndex].GDD.ToString());
                    }
                    keyFeedback = true;
                    e.Handled = true;
                }
                // commit the GDD via keyboard tab key and add the wavelength to the next cell down if it is blank
                if (e.Key == Key.Tab)
                {
                    if (tableAutoTune)
                    {
                        port.SendCommand("GDD=" + CurvePoints[editedRowIndex].GDD.ToString());
                    }
                    // Tab copies this point into the next row when that row is blank, starting a
                    // new point the user can then edit; only rows 0 to 10 copy forward, so the
                    // target index is at most 11.
                    if (editedRowIndex < 11)
                    {
                        if (CurvePoints[editedRowIndex + 1].Wavelength == 0)
                        {
                            CurvePoints[editedRowIndex + 1].Wavelength = CurvePoints[editedRowIndex].Wavelength;
                            // MaxGDD is copied before GDD because the GDD setter clamps to the
                            // row's own limit, and blank rows made by CheckAndReorderCurvePoints
                            // have a limit of 0.
                            CurvePoints[editedRowIndex + 1].MaxGDD = CurvePoints[editedRowIndex].MaxGDD;
                            CurvePoints[editedRowIndex + 1].GDD = CurvePoints[editedRowIndex].GDD;
                        }
                    }
                }
            }
        }

        // A handler for the Wavelength cell getting keyboard focus
        private void WavelengthCell_GotKeyboardFocus(object sender, KeyboardEventArgs e)
        {
            // Same capture as the GDD cell, without fetching a max GDD.
            this.tableAltered = true;
            this.targetCell = sender as DataGridCell;
            this.editedRowIndex = CurvePoints.IndexOf((CurvePoint)PointsDataGrid.CurrentItem);
            this.oldCellValue = CurvePoints[editedRowIndex].Wavelength;
        }

        // A handler for the Wavelength cell losing keyboard focus
        private void WavelengthCell_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Non-integer text restores the old value. A number outside
            // wavelengthMin..wavelengthMax is also restored, except 0, which empties the point;
            // with a range of 680 to 1080, 1200 is undone but 0 is kept. A real change reorders
            // the rows and redraws the chart.
            int temp;
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (!int.TryParse(((TextBox)((DataGridCell)sender).Content).Text, out temp))
                {
                    CurvePoints[editedRowIndex].Wavelength = oldCellValue;
                    return;
                }
            }
            if (CurvePoints[editedRowIndex].Wavelength < this.wavelengthMin || CurvePoints[editedRowIndex].Wavelength > this.wavelengthMax)
            {
                if (CurvePoints[editedRowIndex].Wavelength != 0)
                {
                    CurvePoints[editedRowIndex].Wavelength = oldCellValue;
                }
            }
            if (CurvePoints[editedRowIndex].Wavelength != oldCellValue)
            {
               this.CheckAndReorderCurvePoints();
               this.CurvePointsLimiter();
               GDDSeries.DataSeries = CurveSeries;
            }
        }

         /// <summary>
         /// Same digit stepping as the GDD cell, using the first text line; only negative results
         /// are refused here, and the range is enforced when focus leaves.
         /// </summary>
         private void WavelengthCell_KeyUp_Event(object sender, KeyEventArgs e)
        {
            if (((DataGridCell)sender).Content is TextBox && ((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
            {
                TextBox tb = (TextBox)((DataGridCell)sender).Content;
                int val;
                int tempCaret = tb.CaretIndex;
                int tempLength;
                string tempText = tb.GetLineText(0);
                tempLength = tempText.Length;
                if (int.TryParse(tb.Text, out val))
                {
                    if (e.Key == Key.Up && tb.CaretIndex != 0)
                    {
                        val += (int)Math.Pow(10, (tempText.Length - tb.CaretIndex));
                    }
                    if (e.Key == Key.Down && tb.CaretIndex != 0)
                    {
                        val -= (int)Math.Pow(10, (tempText.Length - tb.CaretIndex));
                    }
                    if (val >= 0)
                        tb.Text = val.ToString();
                    string tempText2 = tb.GetLineText(0);
                    if (tempText2.Length == tempLength)
                    {
                        tb.CaretIndex = tempCaret;
                    }
                    else if (tempText2.Length > tempLength && tempCaret != tempText2.Length)
                    {
                        tb.CaretIndex = tempCaret + 1;
                    }
                    else if (tempText2.Length < tempLength && tempCaret != 0)
                    {
                        tb.CaretIndex = tempCaret - 1;
                    }
                }
            }
        }

        // A handler for the Wavelength cell keyboard key down event
        private void WavelengthCell_KeyDown_Event(object sender, KeyEventArgs e)
        {
            // Return or Tab tunes the laser to the row's wavelength, but only with auto-tune on
            // and when ?VW reports a different wavelength, so no tune is sent for the current one.
            int tempWL;
            if (((DataGridCell)sender).Content is TextBox && ((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
            {
                if (e.Key == Key.Return || e.Key == Key.Tab)
                {                    
                    // tune the wavelength
                    port.GetParam("?VW", out tempWL);
                    if (tableAutoTune && CurvePoints[editedRowIndex].Wavelength != tempWL)
                    {
                        port.SendCommand("VW=" + CurvePoints[editedRowIndex].Wavelength.ToString());
                    }
                }
            }
        }
	#endregion

#region Properties
        // the list of available curves on the laser
        public List<string> TheCurves
        {
            get { return theCurves; }
            set
            {
                // RefreshCurvesList clears the old list in place and then assigns a new one here,
                // raising the change so the list rebinds.
                this.theCurves = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("TheCurves"));
            }
        }
        
        // The points on the selected curve
        public List<CurvePoint> CurvePoints
        {
            get { return this.curvePoints; }
            set
            {
                // Assigning the same list reference raises nothing, as in
                // CheckAndReorderCurvePoints; those rows update through their own change events
                // instead.
                if (this.curvePoints != value)
                {                 
                    this.curvePoints = value;
                    GDDSeries.DataSeries = CurveSeries;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("CurvePoints"));
                }
            }
        }

        public bool Updating
        {
            get { return this.updating; }
            set
            {
                this.updating = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Updating"));
            }
        }
                
        public bool TableAutoTune
        {
            get { return this.tableAutoTune; }
            set
            {
                this.tableAutoTune = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("TableAutoTune"));
            }
        }
        #endregion
#region Curve Management
        // Refresh the curves from the laser and select the current curve
        private void RefreshCurvesList()
        {
            // With no port or no connection the list is left empty and the method returns at once.
            this.Cursor = Cursors.Wait;
            String curveN;
            int curveSelect;
            List<String> tempList = new List<string>();
            this.theCurves.Clear();
            if (port == null || !port.Connected)
            {
                return;
            }
            // update the curve list     
            for (byte ii = 0; ii < Globals.MAXIMUM_CURVES; ii++)
            {
                // Each entry is built as "index name", such as "3 BLANK", so the list position
                // matches the laser's curve number and CurveNameChecker can test the name's
                // ending.
                port.GetParam("?CURVEN:" + ii.ToString(), out curveN);
                tempList.Add(ii.ToString() + " " + curveN);
            }
            this.TheCurves = tempList;
            // update the selected curve
            port.GetParam("?GDDCURVE", out curveSelect);
            // Setting the selection raises SelectionChanged when the index changes, which loads
            // that curve's points.
            CurvesListBox.SelectedIndex = curveSelect;
            CurvesListBox.ScrollIntoView(CurvesListBox.SelectedItem);
            this.Cursor = Cursors.Arrow;
        }
        
        // Populate the curve points
        private void PopulateCurvePoints(int theCurveNumber)
        {
            // Each point is read with ?CURVEPT:c=i and expected as "wavelength gdd"; "780 1500"
            // gives wavelength 780 and GDD 1500. A reply that does not split into two parts leaves
            // a blank point, and an unparseable part becomes 0. A fresh point's limit is the laser
            // maximum, so the GDD is clamped to it.
            this.Cursor = Cursors.Wait;
            string curvePoint = string.Empty;
            List<CurvePoint> tempCurvePoints = new List<CurvePoint>(Globals.POINTS_PER_CURVE);
            CurveSeries.Clear();
            for (int ii = 0; ii < Globals.POINTS_PER_CURVE; ii++)
            {
                port.GetParam("?CURVEPT:" + theCurveNumber.ToString("D") + "=" + ii.ToString("D"), out curvePoint);
                string[] points = curvePoint.Split(new char[] { ' ' });
                CurvePoint cPoint = new CurvePoint(port);
                // add any valid points to the 'real' curve as well
                if (points.Length == 2)
                {
                    int tempWavelength;
                    int tempGDD;
                    if (!int.TryParse(points[0], out tempWavelength))
                        tempWavelength = 0;
                    if (!int.TryParse(points[1], out tempGDD))
                        tempGDD = 0;

                    // Only points with both values nonzero are charted here; CurvePointsLimiter
                    // rebuilds the chart straight after anyway.
                    if (tempWavelength != 0 && tempGDD != 0)
                        CurveSeries.Append(tempWavelength, tempGDD);

                    cPoint.Wavelength = tempWavelength;
                    cPoint.GDD = tempGDD;
                }
                tempCurvePoints.Add(cPoint);
            }
            this.Cursor = Cursors.Arrow;
            this.CurvePoints = tempCurvePoints;
            this.CurvePointsLimiter();
            IEditableCollectionView itemsView = PointsDataGrid.Items;
            if (itemsView != null)
            {
                // Hiding the new-item row keeps the grid at the fixed number of points read from
                // the laser.
                itemsView.NewItemPlaceholderPosition = NewItemPlaceholderPosition.None;
            }
        }
#region Curve Naming
        // disable the curve table if it is the BLANK or ZERO curves
        private void CurveNameChecker()
        {
            // Curves whose names end in BLANK or ZERO cannot be edited or sent.
            if (CurvesListBox.SelectedItem.ToString().EndsWith("BLANK") || CurvesListBox.SelectedItem.ToString().EndsWith("ZERO"))
            {
                PointsDataGrid.IsEnabled = false;                
                SendCurve_button.IsEnabled = false;                
            }
            else
            {
                PointsDataGrid.IsEnabled = true;                
                SendCurve_button.IsEnabled = true;
            }
        }

        //Method to change the curve name.  Allows users to rename the blank curves in to something more meaningful.
        //if force is true, you can rename the curve whether it is blank or not.
        private void RenameCurve(bool force)
        {
            // Unless forced, only curves whose entry contains BLANK are offered a name.
            if (theCurves[CurvesListBox.SelectedIndex].Contains("BLANK") || force)
            {
                CurveNameForm nameForm = new CurveNameForm(false);
                nameForm.ShowDialog();
                if (nameForm.DialogResult == true)
                {
                    // The pattern allows only uppercase letters, digits, dots and underscores;
                    // "MY_CURVE.2" passes, "my curve" fails. It also matches an empty string,
                    // hence the separate empty check.
                    string p = @"^([A-Z0-9]*[._]*?)*$"; //Should prevent misuse of custom curves.
                    Regex r = new Regex(p);
                    if ((r.IsMatch(nameForm.NewName)) && nameForm.NewName != string.Empty)
                    {
                        // After naming, the laser gets 1 s before the curve is reselected and 200
                        // ms before the list is reread; these sleeps hold the calling thread,
                        // which is the UI thread here.
                        port.SendCommand("SETCURVEN:" + CurvesListBox.SelectedIndex.ToString() + "=" + nameForm.NewName);
                        Thread.Sleep(1000);
                        port.SendCommand("GDDCURVE=" + CurvesListBox.SelectedIndex.ToString());
                        Thread.Sleep(200);
                        this.RefreshCurvesList();
                    }
                    else
                    {
                        MessageBox.Show("Curve name not valid");
                    }
                }
            }
        }
#endregion
#region Max GDD Calculations
        // Get the maximum GDD for a specified wavelength
        // The laser sometimes returns 0, so the query is retried up to 3 times before giving up.
        private int GetMaxGDD(int wavelength)
        {
            // initiate the loop counter
            bool doCheck = true;

            // create a counter to check for so many false returns, if 3 get false, exit the loop 
            int errorCounter = 0;

            // dim the variable for the Max value
            int tempGDDMaxVal = 0;

            // repeat while we can't find a max value
            while (doCheck)
            {
                // get the GDD max for the wavelength selected by this row
                this.port.GetParam("?GDDMAX:" + wavelength.ToString("D"), out tempGDDMaxVal);

                // if no return 
                if (tempGDDMaxVal == 0)
                {
                    // add 1 to the counter
                    errorCounter = errorCounter + 1;

                    // check the error counter
                    if (errorCounter >= 3)
                    {
                        // no response after multiple tries, something must be wrong with com, exit the loop
                        doCheck = false;
                    }
                }
                else
                {
                    // got a valid return for the Max value, exit the loop
                    doCheck = false;
                }

                // wait 50 milliseconds before trying again
                System.Threading.Thread.Sleep(50);
            }

            // return the max GDD value
            return tempGDDMaxVal;
        }

        // Populate the MaxGDDSeries data
        private void PopulateMaxGDDPoints(object stateInfo)
        {
            // The chart is bound on the UI thread first; sampling then runs on this worker thread
            // every 20 nm from wavelengthMin, so 680 to 1080 needs 21 queries. The limiter then
            // runs on the UI thread so the chart uses the new table.
            Dispatcher.Invoke(new Action(() => MaxGDDSeries.DataSeries = maxGDDSeries));
            maxGDDSeries.Clear();
            localMaxGDDCopy.Clear();
            for (int ii = wavelengthMin; ii <= wavelengthMax; ii = ii + 20)
            {                
                int theMaxGDD =  GetMaxGDD(ii);
                maxGDDSeries.Append(ii, theMaxGDD);
                localMaxGDDCopy.Add(ii, theMaxGDD);
            }
            Dispatcher.Invoke(new Action(this.CurvePointsLimiter));
        }
#endregion
        /// <summary>
        /// Compares every pair of rows by position and ignores wavelength 0; 800 in rows 1 and 4
        /// returns true. IndexOf finds each point by reference, and the rows are separate objects.
        /// </summary>
        private bool ListHasDuplicateWavelengths(List<CurvePoint> theOriginal)
        {
            bool dupes = false;
            foreach (CurvePoint p in theOriginal)
            {
                foreach (CurvePoint pp in theOriginal)
                {
                    if ((theOriginal.IndexOf(p) != theOriginal.IndexOf(pp)) && p.Wavelength != 0 && p.Wavelength == pp.Wavelength)
                    {
                        dupes = true;
                        break;
                    }
                }
                if (dupes) break;
            }
            return dupes;
        }

        /// <summary>
        /// wavelengthHolder keeps the entered value before any range reset, so the edited row can
        /// be found again after sorting and blank entries skip the max-GDD fetch.
        /// </summary>
        private void CheckAndReorderCurvePoints()
        {
            List<CurvePoint> points = new List<CurvePoint>();
            List<CurvePoint> points2 = new List<CurvePoint>();
            int wavelengthHolder = CurvePoints[editedRowIndex].Wavelength;
            if (CurvePoints[editedRowIndex].Wavelength != 0 && (CurvePoints[editedRowIndex].Wavelength < this.wavelengthMin || CurvePoints[editedRowIndex].Wavelength > this.wavelengthMax))
            {
                CurvePoints[editedRowIndex].Wavelength = oldCellValue;
            }
            if (wavelengthHolder != 0)
            {
                this.CurvePoints[editedRowIndex].MaxGDD = GetMaxGDD(CurvePoints[editedRowIndex].Wavelength);
            }
            // Only a real change reorders: the rows are copied and sorted, blanks are dropped and
            // added back at the end with zero limits, and the values are written back into the
            // existing row objects so the grid keeps its items. Editing a blank third row to 800
            // between 750 and 900 gives 750, 800, 900, and editedRowIndex becomes 1.
            if (CurvePoints[editedRowIndex].Wavelength != oldCellValue)
            {
                // clear out all zero wavelength points so we can order the table by wavelength
                for (int ii = 0; ii < Globals.POINTS_PER_CURVE; ii++)
                {
                    CurvePoint tempnew = new CurvePoint(port);
                    tempnew.Wavelength = CurvePoints[ii].Wavelength;
                    tempnew.GDD = CurvePoints[ii].GDD;
                    tempnew.MaxGDD = CurvePoints[ii].MaxGDD;
                    points.Add(tempnew);
                }
                // CompareTo orders by wavelength alone, so blank points sort first; that is why
                // they are filtered out and added back at the end.
                points.Sort();

                foreach (CurvePoint p in points)
                {
                    CurvePoint tempnew2 = new CurvePoint(port);
                    if (p.Wavelength != 0)
                    {
                        tempnew2.Wavelength = p.Wavelength;
                        tempnew2.GDD = p.GDD;
                        tempnew2.MaxGDD = p.MaxGDD;
                        points2.Add(tempnew2);
                    }
                }

                // re-add the blank points to the end 
                for (int jj = points2.Count(); jj < Globals.POINTS_PER_CURVE; jj++)
                {
                    CurvePoint tempnew3 = new CurvePoint(port);
                    tempnew3.Wavelength = 0;
                    tempnew3.GDD = 0;
                    tempnew3.MaxGDD = 0;
                    points2.Add(tempnew3);
                }
                // this refreshes the table but keeps the selected cell in the same spot
                for (int kk = 0; kk < Globals.POINTS_PER_CURVE; kk++)
                {
                    // record the new position for the edited point
                    if (points2[kk].Wavelength == wavelengthHolder)
                        this.editedRowIndex = kk;
                    curvePoints[kk].Wavelength = points2[kk].Wavelength;
                    curvePoints[kk].GDD = points2[kk].GDD;
                    curvePoints[kk].MaxGDD = points2[kk].MaxGDD;
                }
                // The same list is assigned, so no CurvePoints change is raised; the rows refresh
                // through their own events.
                this.CurvePoints = curvePoints;

                // For a non-blank edit the current cell follows the point to its new row, in
                // column 0.
                if (wavelengthHolder != 0)
                {
                    // we need to refresh the gui row
                    PointsDataGrid.SelectedCells.Clear();
                    
                    // move to the first cell in the list
                    PointsDataGrid.CurrentCell = new DataGridCellInfo(PointsDataGrid.Items[editedRowIndex], PointsDataGrid.Columns[0]);
                    // get celll from the wpf grid
                    if (PointsDataGrid.SelectedCells.Count == 0)
                        PointsDataGrid.SelectedCells.Add(this.PointsDataGrid.CurrentCell);
                }
            }
        }

        // work the curve points limiter reversed to make the gdd table neat and auto order the wavelengths
        private void CurvePointsLimiter()
        {
            // Builds the chart only; the rows are not changed. Unique nonzero wavelengths are kept
            // in order, first row winning. Then each row and the row after it define a line, and
            // every sampled maximum between them where the line rises above it is added as a chart
            // point. For (800, 2000) to (840, 4000) the gradient is 50 and the intercept -38000,
            // so at 820 the line gives 3000; a maximum of 2500 there adds (820, 2500).
            SortedDictionary<int, int> localBackup = new SortedDictionary<int, int>();
            CurveSeries.Clear();
            // remove all points on the chart and rebuild them
            if (this.CurvePoints != null)
            {
                foreach (CurvePoint gddPoint in CurvePoints)
                {
                    // add the points we have in order to the backup dictionary if we haven't already got them - eliminates
                    if (gddPoint.Wavelength != 0)
                    {
                        if (!localBackup.ContainsKey(gddPoint.Wavelength))
                            localBackup.Add(gddPoint.Wavelength, gddPoint.GDD);
                    }
                }

                // iterate through the gddpoints and pull out any that correct max gdd violations
                // get a copy of the list

                if (this.CurvePoints.Count > 1)
                {
                    foreach (CurvePoint gddPoint in CurvePoints.Take(CurvePoints.Count - 1))
                    {
                        if (gddPoint.Wavelength != 0)
                        {
                            // Equal wavelengths give a gradient of 0, a flat line at this row's
                            // GDD.
                            int xDiff = gddPoint.Wavelength - CurvePoints[CurvePoints.IndexOf(gddPoint) + 1].Wavelength;
                            int yDiff = gddPoint.GDD - CurvePoints[CurvePoints.IndexOf(gddPoint) + 1].GDD;
                            double gradient;
                            if (xDiff != 0)
                                gradient = (double)yDiff / (double)xDiff;
                            else
                                gradient = 0;
                            double intercept = (gddPoint.Wavelength * -1) * gradient + gddPoint.GDD;

                            // get a copy of this dictionary
                            Dictionary<int, int> localCopy = new Dictionary<int, int>();
                            foreach (KeyValuePair<int, int> maxGDDCurve in localMaxGDDCopy)
                            {
                                int tempWavelength = CurvePoints[CurvePoints.IndexOf(gddPoint) + 1].Wavelength;
                                // When the next row is blank its wavelength is 0, the range is
                                // empty, and nothing is added for this pair.
                                if (maxGDDCurve.Key >= gddPoint.Wavelength && maxGDDCurve.Key <= tempWavelength)
                                    localCopy.Add(maxGDDCurve.Key, maxGDDCurve.Value);
                            }

                            foreach (KeyValuePair<int, int> maxGDDCurve in localCopy)
                            {
                                double gddAtWavelength = (gradient * maxGDDCurve.Key) + intercept;
                                if (gddAtWavelength > maxGDDCurve.Value)
                                {
                                    // correct this GDD value to the max at this wavelength
                                    if (!localBackup.ContainsKey(maxGDDCurve.Key))
                                    {
                                        localBackup.Add(maxGDDCurve.Key, maxGDDCurve.Value);
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (KeyValuePair<int, int> kvp in localBackup)
                {
                    CurveSeries.Append(kvp.Key, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Any duplicate nonzero wavelength stops the whole save. Otherwise the curve's name is
        /// read, the curve is deleted, and that name is written back, with 1 s after each command.
        /// Updating is raised for the bound UI while this runs.
        /// </summary>
        private void SaveCurrentCurvePointsToLaser(int CurveNumber)
        {
            bool ans;
            this.Updating = true;
            Mouse.OverrideCursor = Cursors.Wait;
            if (ListHasDuplicateWavelengths(CurvePoints))
            {               
                MessageBox.Show("There are duplicate wavelength values in the curve table. \rThese settings cannot be transmitted to the laser.");
            }
            else
            {
                string tempName = string.Empty;
                port.GetParam("?CURVEN:" + CurveNumber.ToString(), out tempName);
                // clear the curve on the laser
                port.SendCommand("DELCURVE=" + CurveNumber.ToString());
                Thread.Sleep(1000);
                // set the curve name on the laser
                port.SendCommand("SETCURVEN:" + CurveNumber.ToString() + "=" + tempName);
                Thread.Sleep(1000);

                // loop through the grid transmitting the values
                foreach (CurvePoint point in this.CurvePoints)
                {
                    // Blank rows are skipped. Each point is sent at its row index, for example
                    // SETCURVEPT:2=0:780:1500, then read back after 200 ms; a mismatch resends it,
                    // up to three sends, after which the loop moves on.
                    if (point.Wavelength != 0)
                    {
                        int tries = 0;
                        ans = true;
                        while(ans)
                        {
                            port.SendCommand("SETCURVEPT:" + CurveNumber.ToString() + "=" + CurvePoints.IndexOf(point).ToString() + ":" + point.Wavelength.ToString() + ":" + point.GDD.ToString());
                            Thread.Sleep(200);
                            string tempCurvePoint;
                            port.GetParam("?CURVEPT:" + CurveNumber.ToString("D") + "=" + CurvePoints.IndexOf(point).ToString("D"), out tempCurvePoint);
                            string[] points = tempCurvePoint.Split(new char[] { ' ' });
                            int tempWavelength = 0;
                            int tempGDD = 0;
                            if (points.Length == 2)
                            {
                                if (!int.TryParse(points[0], out tempWavelength))
                                    tempWavelength = 0;
                                if (!int.TryParse(points[1], out tempGDD))
                                    tempGDD = 0;
                            }
                            if (tempWavelength != point.Wavelength || tempGDD != point.GDD)
                            {
                                if ((tries = tries + 1) >= 3)
                                {
                                    ans = false;
                                }
                            }
                            else
                                ans = false;
                        }
                    }
                }
                // repopulate the tables
                this.PopulateCurvePoints(CurveNumber);
            }
            this.tableAltered = false;
            Mouse.OverrideCursor = Cursors.Arrow;
            this.Updating = false;
        }
   #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for bindings; with no subscribers nothing happens.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        #endregion

#region CurvePoint Class
        // the class for the curve points
        public class CurvePoint : IComparable, INotifyPropertyChanged
        {
            int wv;
            /// <summary>
            /// A new point is limited to the laser-wide maximum until a wavelength-specific limit
            /// is set.
            /// </summary>
            private int maxGDD = Globals.MAXIMUM_LASER_GDD;
            int gDD;
            private ChameleonPort port;
            bool gDDIsTuning;
            bool wavelengthIsTuning;

            public CurvePoint(ChameleonPort pt)
            {
                this.port = pt; //assign port out on construction so set won't fail.
            }

            public int Wavelength
            {
                get { return this.wv; }
                set { this.wv = value; OnPropertyChanged(new PropertyChangedEventArgs("Wavelength")); }
            }

            /// <summary>
            /// The setter clamps only from above: with a limit of 3000, 3500 is stored as 3000;
            /// negatives are kept. It always raises a GDD change.
            /// </summary>
            public int GDD
            {
                get {
                    return this.gDD;
                }
                set
                {
                    if (value > maxGDD)
                        this.gDD = maxGDD;
                    else
                        this.gDD = value; 
                    this.OnPropertyChanged(new PropertyChangedEventArgs("GDD")); 
                }
            }

            /// <summary>
            /// Lowering the limit below the current GDD clamps it through the GDD setter; raising
            /// the limit does not bring back a value clamped earlier. No change is raised for
            /// MaxGDD itself.
            /// </summary>
            public int MaxGDD
            {
                get
                {
                    return maxGDD;
                }
                set
                {
                    maxGDD = value;
                    if (gDD > value) GDD = value;
                }
            }

            public bool GDDIsTuning
            {
                get { return this.gDDIsTuning; }
                set { this.gDDIsTuning = value; OnPropertyChanged(new PropertyChangedEventArgs("GDDIsTuning")); }
            }

            public bool WavelengthIsTuning
            {
                get { return this.wavelengthIsTuning; }
                set { this.wavelengthIsTuning = value; OnPropertyChanged(new PropertyChangedEventArgs("WavelengthIsTuning")); }
            }

            /// <summary>
            /// Orders by wavelength only; equal wavelengths compare as 0, and blank points with
            /// wavelength 0 come first.
            /// </summary>
            public int CompareTo(object obj)
            {
                CurvePoint cp = (CurvePoint)obj;
                if (this.Wavelength > cp.Wavelength)
                    return 1;
                else if (cp.Wavelength > this.Wavelength)
                    return -1;
                else
                    return 0;
            }

            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }
            #endregion
        }
        #endregion
    }
}
