/*
 * Provides a touch-friendly editor for the laser's GDD curve tables. It lists the curves read over
 * the port, loads the selected curve's points into a grid, and writes the table back point by
 * point, reading each point back to check it. Values can be typed, entered with on-screen keys
 * that inject keystrokes, or stepped with the arrow keys, which change the digit just left of the
 * caret. Thread-pool work samples the laser's maximum GDD across the tunable range and polls the
 * tuning status for the LED. CurvePointsLimiter rebuilds the plotted series from CurvePoints and
 * the sampled maxima, using editedRowIndex, oldCellValue and tableAltered shared across the edit
 * handlers.
 */
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using CommsLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// Interaction logic for GDDTouchWindow.xaml
    /// </summary>
    public partial class GDDTouchWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Win32 keystroke injection: each on-screen key calls this twice, first with dwFlags 0 for
        /// key-down and then with 2 for key-up, so the focused grid TextBox receives a full
        /// keypress.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        #region fields

        /// <summary>
        /// Every laser query and command goes through this port, both on the UI thread and on the
        /// thread-pool loops.
        /// </summary>
        private ChameleonPort port;
        private bool installedOnTablet = false;

        private bool GDDtuning = false;
        private bool GDDThreadRunning = false;
        /// <summary>
        /// Sampled maximum GDD per wavelength, filled by PopulateMaxGDDPoints on a worker thread
        /// and read by CurvePointsLimiter to find segments that rise above the maximum.
        /// </summary>
        private Dictionary<int, int> localMaxGDDCopy = new Dictionary<int, int>();
        /// <summary>
        /// Row of CurvePoints being edited, set when a grid cell gets keyboard focus; -1 until the
        /// first edit.
        /// </summary>
        private int editedRowIndex = -1;

        private bool Wavelengthtuning = false;
        private bool WavelengthThreadRunning = false;
        /// <summary>
        /// Set by any cell focus and cleared after a save or refresh; while true, changing curves
        /// or closing the window prompts to save.
        /// </summary>
        private bool tableAltered = false;
        /// <summary>
        /// Raised by key handlers so the wavelength polling loop lights the LED for about 50 ms as
        /// feedback, even when the laser reports no tuning.
        /// </summary>
        private bool keyFeedback = false;

        /// <summary>
        /// Tunable wavelength bounds read from the laser in the constructor; they limit wavelength
        /// edits and the max-GDD sampling range.
        /// </summary>
        private int wavelengthMax;
        private int wavelengthMin;
        
        private List<string> theCurves = new List<string>();
        /// <summary>
        /// Selection captured on mouse-down so SelectionChanged can still save the curve the user
        /// is leaving.
        /// </summary>
        private int oldCurveSelection;
        /// <summary>
        /// Last focused cell; its column header decides which column SelectedCellsChanged keeps
        /// editing.
        /// </summary>
        private DataGridCell targetCell = null;
        /// <summary>
        /// Value of the focused cell when it got focus, restored when the new text is not a number
        /// or is out of range.
        /// </summary>
        private int oldCellValue = 0;
        /// <summary>
        /// Plotted curve, rebuilt by CurvePointsLimiter and bound to GDDSeries.
        /// </summary>
        private XyDataSeries<int, int> CurveSeries = new XyDataSeries<int, int>();
        /// <summary>
        /// Maximum-GDD plot, appended to from the sampling worker thread.
        /// </summary>
        private XyDataSeries<int, int> maxGDDSeries = new XyDataSeries<int, int>();
        private List<CurvePoint> curvePoints;

        private bool updating = false;
        private bool tableAutoTune = false;

        #endregion
        #region constructor
        /// <summary>
        /// GDDTouch Window constructor
        /// </summary>
        /// <param name="pt">The port connected to the laser</param>

        public GDDTouchWindow(ChameleonPort pt)
        {
            // The wavelength bounds are read once here, so later edits are checked against the
            // range the laser reported at construction.
            InitializeComponent();
            port = pt;
            port.GetParam("?TMAX", out wavelengthMax);
            port.GetParam("?TMIN", out wavelengthMin);
            // XAML bindings resolve against this window's own properties, such as TheCurves,
            // CurvePoints, Updating and TableAutoTune.
            this.DataContext = this;
            InstalledOnTablet = true;
        }
        #endregion
        #region methods

        /// <summary>
        /// Loads the curve list, starts max-GDD sampling in the background, and starts the polling
        /// loops. Each running flag is set before its work item is queued, so the loop finds it
        /// true on entry.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshCurvesList();
            ThreadPool.QueueUserWorkItem(new WaitCallback(PopulateMaxGDDPoints));

            GDDThreadRunning = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(GDDTuningThread));

            WavelengthThreadRunning = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(WavelengthTuningThread));

            // The same handler is removed in theWindow_Closing; a report of disconnection closes
            // the window.
            port.ConnectionEvent += new ChameleonPort.ConnectionEventSignature(port_DisconnectionEvent);
        }

        private void port_DisconnectionEvent(object sender, ChameleonPort.ConnectionEventArgs args)
        {
            if (!args.State)
                CloseWindow();
        }

        public delegate void ClosingWindowSignature();
        /// <summary>
        /// Connection events may arrive off the UI thread, so the call is re-dispatched
        /// synchronously before Close is called.
        /// </summary>
        private void CloseWindow()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                ClosingWindowSignature d = new ClosingWindowSignature(CloseWindow);
                this.Dispatcher.Invoke(d, new object[] {  });
            }
            else
                this.Close();
        }

        /// <summary>
        /// Offers to save unsaved edits only while the port is connected, then clears the running
        /// flags. The polling loop ends on its next check, which can be up to one 200 ms sleep
        /// later.
        /// </summary>
        private void theWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (tableAltered && port.Connected)
            {
                MessageBoxResult result = MessageBox.Show("You have made alterations to the current curve table.\r\nDo you want to save these changes to the laser?", "Curve Changed", MessageBoxButton.YesNo);
                if (result == MessageBoxResult.Yes)
                    SaveCurrentCurvePointsToLaser(CurvesListBox.SelectedIndex);
                tableAltered = false;
            }

            GDDThreadRunning = false;
            WavelengthThreadRunning = false;
            port.ConnectionEvent -= port_DisconnectionEvent;
        }

        private void GDDTuningThread(Object stateInfo)
        {
        }
        public delegate void RefreshGDDStatusSignature();
        /// <summary>
        /// Marks only the edited row as tuning while GDDtuning is set, and clears the mark on every
        /// row otherwise; it runs on the dispatcher so the bound rows change on the UI thread.
        /// </summary>
        private void RefreshGDDStatus()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                RefreshGDDStatusSignature d = new RefreshGDDStatusSignature(RefreshGDDStatus);
                this.Dispatcher.Invoke(d, new object[] { });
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

        /// <summary>
        /// Polls the laser's tuning status every 200 ms while connected; any nonzero reply counts
        /// as tuning.
        /// </summary>
        private void WavelengthTuningThread(Object stateInfo)
        {
            while (WavelengthThreadRunning)
            {
                if (port.Connected)
                {
                    int tuningStatus = 0;
                    port.GetParam("?TS", out tuningStatus);
                    Wavelengthtuning = (tuningStatus == 0 ? false : true);
                    RefreshWavelengthStatus();
                    // A key feedback request gets a second refresh after 50 ms with the flag
                    // cleared, so the LED shows a short orange flash.
                    if (keyFeedback)
                    {
                        Thread.Sleep(50);
                        keyFeedback = false;
                        RefreshWavelengthStatus();
                    }
                }
                Thread.Sleep(200);
            }
        }
        public delegate void RefreshWavelengthStatusSignature();
        /// <summary>
        /// Orange while the laser is tuning or key feedback is pending, off otherwise.
        /// </summary>
        private void RefreshWavelengthStatus()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                RefreshWavelengthStatusSignature d = new RefreshWavelengthStatusSignature(RefreshWavelengthStatus);
                this.Dispatcher.Invoke(d, new object[] { });
            }
            else
            {
                if (Wavelengthtuning || keyFeedback)
                    TuningStatusLED.LEDColor = LEDUserControl.LEDUserControlColor.Orange;
                else
                    TuningStatusLED.LEDColor = LEDUserControl.LEDUserControlColor.Off;
            }
        }

        #region control events

        #region Curve Selection Methods
        private void CurvesListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            oldCurveSelection = CurvesListBox.SelectedIndex;
        }

        /// <summary>
        /// Ignores a cleared selection (-1). The previous curve is saved under oldCurveSelection,
        /// because SelectedIndex already holds the new curve. RenameCurve(false) prompts for a name
        /// only when the new entry is BLANK, then the laser is switched to the curve and its points
        /// are loaded.
        /// </summary>
        private void CurvesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CurvesListBox.SelectedIndex != -1)
            {
                if (tableAltered)
                {
                    MessageBoxResult result = MessageBox.Show("You have made alterations to the current curve table.\r\nDo you want to save these changes to the laser?", "Curve Changed", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                        SaveCurrentCurvePointsToLaser(oldCurveSelection);
                    tableAltered = false;
                }
                RenameCurve(false);
                port.SendCommand("GDDCURVE=" + CurvesListBox.SelectedIndex.ToString());
                PopulateCurvePoints(CurvesListBox.SelectedIndex);
                CurveNameChecker();
                oldCurveSelection = CurvesListBox.SelectedIndex;
            }

        }

        /// <summary>
        /// Reloads both the list and the points from the laser and drops local edits without
        /// asking.
        /// </summary>
        private void RefreshList_Click(object sender, RoutedEventArgs e)
        {
            RefreshCurvesList();
            PopulateCurvePoints(CurvesListBox.SelectedIndex);
            tableAltered = false;
        }

        private void RenameCurveButton_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the ZERO curve, which is protected from renaming and deleting.
            if (CurvesListBox.SelectedIndex != 0)
                RenameCurve(true);
            else
                MessageBox.Show("The ZERO curve cannot be renamed. Please make another selection.");
        }

        private void DeleteCurveButton_Click(object sender, RoutedEventArgs e)
        {
            if (CurvesListBox.SelectedIndex != 0)
            {
                port.SendCommand("DELCURVE=" + CurvesListBox.SelectedIndex.ToString());
                // The list is re-read, so the deleted slot shows whatever name the laser now
                // reports for it.
                RefreshCurvesList();
            }
            else
                MessageBox.Show("The ZERO curve cannot be deleted. Please make another selection.");
        }
        #endregion

        #region Curve Point Methods
        private void SendCurve_button_Click(object sender, RoutedEventArgs e)
        {
            SaveCurrentCurvePointsToLaser(CurvesListBox.SelectedIndex);
        }

        /// <summary>
        /// Forces the current cell back to the edited row, on column 1 if the last focused cell was
        /// under the GDD header and column 0 otherwise, and reopens editing so the on-screen keys
        /// keep typing into it.
        /// </summary>
        private void PointsDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (targetCell != null && targetCell.Column.Header.ToString() == "GDD")
            {
                PointsDataGrid.CurrentCell = new DataGridCellInfo(PointsDataGrid.Items[editedRowIndex], PointsDataGrid.Columns[1]);
            }
            else
            {
                PointsDataGrid.CurrentCell = new DataGridCellInfo(PointsDataGrid.Items[editedRowIndex], PointsDataGrid.Columns[0]);
            }
            PointsDataGrid.BeginEdit();
        }

        /// <summary>
        /// Records the edit target and refreshes the row's MaxGDD from the laser before saving the
        /// old value; the MaxGDD setter may already lower the GDD, so oldCellValue holds the
        /// clamped value.
        /// </summary>
        private void GDDCell_GotKeyboardFocus(object sender, KeyboardEventArgs e)
        {
            tableAltered = true;
            targetCell = sender as DataGridCell;
            editedRowIndex = CurvePoints.IndexOf((CurvePoint)PointsDataGrid.CurrentItem);
            CurvePoints[editedRowIndex].MaxGDD = GetMaxGDD(CurvePoints[editedRowIndex].Wavelength);
            oldCellValue = CurvePoints[editedRowIndex].GDD;
        }

        /// <summary>
        /// Restores the value from focus time when the text does not parse or when the GDD exceeds
        /// the row's maximum.
        /// </summary>
        private void GDDCell_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            int i;
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (!int.TryParse(((TextBox)((DataGridCell)sender).Content).Text, out i))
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

        /// <summary>
        /// Arrow keys step the digit left of the caret by a power of ten equal to the count of
        /// characters right of the caret. For example, "750" with caret 1 and Up gives 750+100=850;
        /// at caret 3 it gives 751. At caret 0 nothing changes.
        /// </summary>
        private void GDDCell_KeyUp_Event(object sender, KeyEventArgs e)
        {
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
                {
                    TextBox txtBox = (TextBox)((DataGridCell)sender).Content;
                    int iVal;
                    int caretPos = txtBox.CaretIndex;
                    int oldLength = txtBox.Text.Length;
                    if (int.TryParse(txtBox.Text, out iVal))
                    {
                        if (e.Key == Key.Up && txtBox.CaretIndex != 0) iVal += (int)(Math.Pow(10, (double)(txtBox.Text.Length - txtBox.CaretIndex)));
                        if (e.Key == Key.Down && txtBox.CaretIndex != 0) iVal -= (int)(Math.Pow(10, (double)(txtBox.Text.Length - txtBox.CaretIndex)));
                        // Results below zero leave the text untouched, and results above MaxGDD
                        // are replaced with MaxGDD. For example, 950 plus 100 with a maximum of
                        // 1000 shows 1000.
                        if (iVal >= 0 && iVal <= CurvePoints[editedRowIndex].MaxGDD)
                            txtBox.Text = iVal.ToString();
                        if (iVal > CurvePoints[editedRowIndex].MaxGDD)
                            txtBox.Text = CurvePoints[editedRowIndex].MaxGDD.ToString();
                        // Keeps the caret on the same digit when the length changes. "950"
                        // becoming "1050" with caret 1 moves the caret to 2, so the next Up still
                        // adds 100.
                        if (txtBox.Text.Length == oldLength)
                            txtBox.CaretIndex = caretPos;
                        else if (txtBox.Text.Length > oldLength && caretPos != txtBox.Text.Length)
                            txtBox.CaretIndex = caretPos + 1;
                        else if (txtBox.Text.Length < oldLength && caretPos != 0)
                            txtBox.CaretIndex = caretPos - 1;

                        if (e.Key == Key.Up || e.Key == Key.Down)
                        {
                            // With auto-tune on, each arrow step sends the row's GDD to the laser.
                            // A caret at 0 makes no step, so no feedback flash is raised for it.
                            if (tableAutoTune)
                            {
                                port.SendCommand("GDD=" + CurvePoints[editedRowIndex].GDD.ToString());
                                if (caretPos != 0)
                                    keyFeedback = true;
                            }
                        }
                        // Redraws the curve from the current points, then rebinds the series so
                        // the chart picks up the change.
                        CurvePointsLimiter();
                        GDDSeries.DataSeries = CurveSeries;
                    }
                }
            }
        }

        /// <summary>
        /// Rows with no wavelength block every key except Tab, so a GDD cannot be typed for an
        /// empty point.
        /// </summary>
        private void GDDCell_KeyDown_Event(object sender, KeyEventArgs e)
        {
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
                {
                    if (CurvePoints[editedRowIndex].Wavelength == 0)
                    {
                        if (e.Key != Key.Tab)
                            e.Handled = true;
                        return;
                    }
                    // Return applies the GDD under auto-tune, flashes the LED, and is swallowed so
                    // the grid does not commit and move rows.
                    if (e.Key == Key.Return)
                    {
                        if (tableAutoTune)
                        {
                            port.SendCommand("GDD=" + CurvePoints[editedRowIndex].GDD.ToString());
                        }
                        keyFeedback = true;
                        e.Handled = true;
                    }
                    if (e.Key == Key.Tab)
                    {
                        if (tableAutoTune)
                        {
                            port.SendCommand("GDD=" + CurvePoints[editedRowIndex].GDD.ToString());
                        }
                        // Tab into an empty row below seeds it with this row's wavelength, maximum
                        // and GDD, giving a starting point for the next entry. The check guards
                        // access to the row below.
                        if (editedRowIndex < 11)
                        {
                            if (CurvePoints[editedRowIndex + 1].Wavelength == 0)
                            {
                                CurvePoints[editedRowIndex + 1].Wavelength = CurvePoints[editedRowIndex].Wavelength;
                                CurvePoints[editedRowIndex + 1].MaxGDD = CurvePoints[editedRowIndex].MaxGDD;
                                CurvePoints[editedRowIndex + 1].GDD = CurvePoints[editedRowIndex].GDD;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same bookkeeping as GDDCell_GotKeyboardFocus, but it keeps the old wavelength and does
        /// not query the maximum GDD.
        /// </summary>
        private void WavelengthCell_GotKeyboardFocus(object sender, KeyboardEventArgs e)
        {
            tableAltered = true;
            targetCell = sender as DataGridCell;
            editedRowIndex = CurvePoints.IndexOf((CurvePoint)PointsDataGrid.CurrentItem);
            oldCellValue = CurvePoints[editedRowIndex].Wavelength;
        }

        /// <summary>
        /// Restores unparseable text; a wavelength outside the laser's range is reverted unless it
        /// is 0, which marks an empty point. Only an actual change triggers re-sorting and
        /// redrawing.
        /// </summary>
        private void WavelengthCell_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            int iVal;
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (!int.TryParse(((TextBox)((DataGridCell)sender).Content).Text, out iVal))
                {
                    CurvePoints[editedRowIndex].Wavelength = oldCellValue;
                    return;
                }
            }

            if (CurvePoints[editedRowIndex].Wavelength < wavelengthMin || CurvePoints[editedRowIndex].Wavelength > wavelengthMax)
            {
                if (CurvePoints[editedRowIndex].Wavelength != 0)
                    CurvePoints[editedRowIndex].Wavelength = oldCellValue;
            }
            if (CurvePoints[editedRowIndex].Wavelength != oldCellValue)
            {
                CheckAndReorderCurvePoints();
                CurvePointsLimiter();
                GDDSeries.DataSeries = CurveSeries;
            }
        }

        /// <summary>
        /// Arrow stepping as in the GDD cell, with lengths taken from the first text line and no
        /// upper clamp. The range check happens when focus is lost.
        /// </summary>
        private void WavelengthCell_KeyUp_Event(object sender, KeyEventArgs e)
        {
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
                {
                    TextBox txtBox = (TextBox)((DataGridCell)sender).Content;
                    int iVal;
                    int caretPos = txtBox.CaretIndex;
                    int oldLength;
                    string lineText = txtBox.GetLineText(0);
                    oldLength = lineText.Length;
                    if (int.TryParse(txtBox.Text, out iVal))
                    {
                        if (e.Key == Key.Up && txtBox.CaretIndex != 0) iVal += (int)(Math.Pow(10, (double)(lineText.Length - txtBox.CaretIndex)));
                        if (e.Key == Key.Down && txtBox.CaretIndex != 0) iVal -= (int)(Math.Pow(10, (double)(lineText.Length - txtBox.CaretIndex)));
                        if (iVal >= 0)
                            txtBox.Text = iVal.ToString();
                        string sVal = txtBox.GetLineText(0);
                        if (sVal.Length == oldLength)
                            txtBox.CaretIndex = caretPos;
                        else if (sVal.Length > oldLength && caretPos != sVal.Length)
                            txtBox.CaretIndex = caretPos + 1;
                        else if (sVal.Length < oldLength && caretPos != 0)
                            txtBox.CaretIndex = caretPos - 1;
                    }
                }
            }
        }

        /// <summary>
        /// On Return, Tab or the arrows, asks the laser for its current wavelength. Under
        /// auto-tune, it sends the row's Wavelength property only when it differs, so repeated keys
        /// do not resend the same value.
        /// </summary>
        private void WavelengthCell_KeyDown_Event(object sender, KeyEventArgs e)
        {
            if (((DataGridCell)sender).Content is TextBox)
            {
                if (((TextBox)((DataGridCell)sender).Content).IsKeyboardFocusWithin)
                {
                    if (e.Key == Key.Return || e.Key == Key.Tab || e.Key == Key.Up || e.Key == Key.Down)
                    {
                        int VisibleWavelength;
                        port.GetParam("?VW", out VisibleWavelength);
                        if (tableAutoTune)
                        {
                            if (CurvePoints[editedRowIndex].Wavelength != VisibleWavelength)
                            {
                                port.SendCommand("VW=" + CurvePoints[editedRowIndex].Wavelength.ToString());
                            }
                        }
                    }
                    if (e.Key == Key.Return)
                        e.Handled = true;
                }
            }
        }

        #endregion
        #endregion

        #region touch events
        /// <summary>
        /// On-screen keypad: the named buttons inject their matching navigation or edit key, and
        /// Back-Tab wraps Tab in a Shift down and up. Any other button is treated as a digit key.
        /// </summary>
        private void key_Click(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)e.OriginalSource;
            byte code;

            if (sender == btnLeft)
            {
                keybd_event(37, 0, 0, UIntPtr.Zero);
                keybd_event(37, 0, 2, UIntPtr.Zero);
                return;
            }
            if (sender == btnRight)
            {
                keybd_event(39, 0, 0, UIntPtr.Zero);
                keybd_event(39, 0, 2, UIntPtr.Zero);
                return;
            }
            if (sender == btnDel)
            {
                keybd_event(46, 0, 0, UIntPtr.Zero);
                keybd_event(46, 0, 2, UIntPtr.Zero);
                return;
            }
            if (sender == btnBkSp)
            {
                keybd_event(8, 0, 0, UIntPtr.Zero);
                keybd_event(8, 0, 2, UIntPtr.Zero);
                return;
            }
            if (sender == btnEnter)
            {
                keybd_event(13, 0, 0, UIntPtr.Zero);
                keybd_event(13, 0, 2, UIntPtr.Zero);
                return;
            }
            if (sender == btnTab)
            {
                keybd_event(9, 0, 0, UIntPtr.Zero);
                keybd_event(9, 0, 2, UIntPtr.Zero);
                return;
            }
            if (sender == btnBackTab)
            {
                keybd_event(16, 0, 0, UIntPtr.Zero);
                keybd_event(9, 0, 0, UIntPtr.Zero);
                keybd_event(9, 0, 2, UIntPtr.Zero);
                keybd_event(16, 0, 2, UIntPtr.Zero);
                return;
            }
            // Digit buttons: the content parsed as 0-9 plus 48 gives the digit key code, for
            // example 7 gives 55. Content that does not parse yields 0 and therefore sends 48.
            int i;
            int.TryParse(btn.Content.ToString(), out i);
            code = (byte)(i + 48);
            keybd_event(code, 0, 0, UIntPtr.Zero);
            keybd_event(code, 0, 2, UIntPtr.Zero);
        }

        /// <summary>
        /// Fine up and down buttons inject the arrow keys, so they reach the KeyUp stepping
        /// handlers of the focused cell.
        /// </summary>
        private void fineUp_Click(object sender, RoutedEventArgs e)
        {
            keybd_event(0x26, 0, 0, UIntPtr.Zero);
            keybd_event(0x26, 0, 2, UIntPtr.Zero);
        }

        private void fineDown_Click(object sender, RoutedEventArgs e)
        {
            keybd_event(0x28, 0, 0, UIntPtr.Zero);
            keybd_event(0x28, 0, 2, UIntPtr.Zero);
        }
        #endregion

        #region Curve Table Methods


        /// <summary>
        /// Populate the Curve list box with a string List
        /// </summary>
        private void RefreshCurvesList()
        {
            this.Cursor = Cursors.Wait;
            string s;
            int iCurveNo;
            List<string> incomingList = new List<string>();
            //refresh the names in the list box
            TheCurves.Clear();
            // With no connected port the list stays empty.
            if (port == null || !port.Connected)
            {
                return;
            }
            // Entries are formatted as "index name". CurveNameChecker tests the name's ending, and
            // DeleteCurveButton_Click and SelectionChanged use the list position as the laser's
            // curve number.
            for (byte i = 0; i < Globals.MAXIMUM_CURVES; i++)
            {
                port.GetParam("?CURVEN:" + i.ToString(), out s);
                incomingList.Add(i.ToString() + " " + s);
            }
            TheCurves = incomingList;

            // Setting SelectedIndex to the laser's active curve raises SelectionChanged when the
            // index changes, which loads that curve's points.
            port.GetParam("?GDDCURVE", out iCurveNo);
            CurvesListBox.SelectedIndex = iCurveNo;
            CurvesListBox.ScrollIntoView(CurvesListBox.SelectedItem);
            this.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Reads Globals.POINTS_PER_CURVE points from the laser. A reply that does not split into
        /// exactly two space-separated fields leaves the point at 0/0, and an unparseable field
        /// becomes 0. The whole list is replaced in one step so the grid rebinds once.
        /// </summary>
        private void PopulateCurvePoints(int theCurveNumber)
        {
            this.Cursor = Cursors.Wait;
            string s = String.Empty;
            List<CurvePoint> newCurvePoints = new List<CurvePoint>(Globals.POINTS_PER_CURVE);
            CurveSeries.Clear();
            for (int i = 0; i < Globals.POINTS_PER_CURVE; i++)
            {
                port.GetParam("?CURVEPT:" + theCurveNumber.ToString("D") + "=" + i.ToString("D"), out s);
                string[] split = s.Split(new Char[] { ' ' } );
                var theCP = new CurvePoint(port);
                if (split.Length == 2)
                {
                    int w;
                    int g;
                    if (!int.TryParse(split[0], out w))
                        w = 0;
                    if (!int.TryParse(split[1], out g))
                        g = 0;
                    // Only points with both values nonzero are plotted here; CurvePointsLimiter
                    // then rebuilds the series from all points with a nonzero wavelength.
                    if (w != 0 && g != 0)
                        CurveSeries.Append(w, g);
                    theCP.Wavelength = w;
                    theCP.GDD = g;
                }
                newCurvePoints.Add(theCP);
            }
            this.Cursor = Cursors.Arrow;
            CurvePoints = newCurvePoints;
            CurvePointsLimiter();
            System.ComponentModel.IEditableCollectionView itemsView = PointsDataGrid.Items;
            if (itemsView != null)
            {
                // Removes the grid's blank new-row line, keeping the row count fixed.
                itemsView.NewItemPlaceholderPosition = System.ComponentModel.NewItemPlaceholderPosition.None;
            }
        }

        /// <summary>
        /// BLANK and ZERO curves are shown read-only: the grid and the send button are disabled.
        /// </summary>
        private void CurveNameChecker()
        {
            if (CurvesListBox.SelectedItem.ToString().EndsWith("BLANK") ||
                CurvesListBox.SelectedItem.ToString().EndsWith("ZERO"))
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

        /// <summary>
        /// Runs when the selected entry contains BLANK or when force is set. A name is accepted
        /// only if it is nonempty and matches the pattern. The sleeps give the laser time to store
        /// the name before the curve is reselected and the list re-read.
        /// </summary>
        private void RenameCurve(bool force)
        {
            if (theCurves[CurvesListBox.SelectedIndex].Contains("BLANK") || force)
            {
                CurveNameForm newNameForm = new CurveNameForm(installedOnTablet);
                newNameForm.ShowDialog();
                if (newNameForm.DialogResult == true)
                {
                    string rgxPattern = @"^([A-Z0-9]*[._]*?)*$"; //filter the names to capital letters, numbers, '.' and '_'
                    Regex rgx = new Regex(rgxPattern);
                    if (rgx.IsMatch(newNameForm.NewName) && newNameForm.NewName != string.Empty)
                    {
                        port.SendCommand("SETCURVEN:" + CurvesListBox.SelectedIndex.ToString() + "=" + newNameForm.NewName);
                        System.Threading.Thread.Sleep(1000);
                        port.SendCommand("GDDCURVE=" + CurvesListBox.SelectedIndex.ToString());
                        Thread.Sleep(200);
                        RefreshCurvesList();
                    }
                    else
                    {
                        MessageBox.Show("Curve name not valid");
                    }
                }
            }
        }

        /// <summary>
        /// Asks the laser for the maximum GDD at a wavelength. A reply of 0 is retried up to three
        /// requests, and 0 is returned if all three fail. Every pass, including a success, sleeps
        /// 50 ms.
        /// </summary>
        private int GetMaxGDD(int wavelength)
        {
            bool GDDBadReply = true;
            int retries = 0;
            int gdd = 0;
            while (GDDBadReply)
            {
                port.GetParam("?GDDMAX:" + wavelength.ToString("D"), out gdd);
                if (gdd == 0)
                {
                    if (++retries >= 3)
                        GDDBadReply = false;
                }
                else
                   GDDBadReply = false;
                Thread.Sleep(50);
            }
            return gdd;
        }

        /// <summary>
        /// Runs on a thread-pool thread and binds the chart to maxGDDSeries first. It samples every
        /// 20 from wavelengthMin to wavelengthMax, so with bounds 700 and 760 it queries 700, 720,
        /// 740 and 760, then runs CurvePointsLimiter on the UI thread with the new maxima.
        /// </summary>
        private void PopulateMaxGDDPoints(Object stateInfo)
        {
            this.Dispatcher.Invoke(new Action(() => { MaxGDDSeries.DataSeries = maxGDDSeries; }));
            maxGDDSeries.Clear();
            localMaxGDDCopy.Clear();
            for (int i = wavelengthMin; i <= wavelengthMax; i += 20)
            {
                int gdd = GetMaxGDD(i);
                maxGDDSeries.Append(i, gdd);
                localMaxGDDCopy.Add(i, gdd);
            }
            Dispatcher.Invoke(new Action(CurvePointsLimiter));
        }

        /// <summary>
        /// Compares every pair at different list positions and ignores wavelength 0, so several
        /// empty rows are not duplicates. It stops at the first match.
        /// </summary>
        private bool ListHasDuplicateWavelengths(List<CurvePoint> theOriginal)
        {
            bool result = false;
            foreach (CurvePoint point in theOriginal)
            {
                foreach (CurvePoint otherPoint in theOriginal)
                {
                    if ((theOriginal.IndexOf(point) != theOriginal.IndexOf(otherPoint)) && (point.Wavelength != 0) && (point.Wavelength == otherPoint.Wavelength))
                    {
                        result = true;
                        break;
                    }
                }
                if (result)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Re-sorts the table after a wavelength edit and keeps the edited point selected. The
        /// values are copied, sorted by wavelength, stripped of empty points and padded with empty
        /// points at the end, then written back into the existing CurvePoint objects.
        /// </summary>
        private void CheckAndReorderCurvePoints()
        {
            List<CurvePoint> localCurvePoints = new List<CurvePoint>();
            List<CurvePoint> newList = new List<CurvePoint>();

            // Used below to find where the edited point lands after sorting.
            int editedWavelength = CurvePoints[editedRowIndex].Wavelength;

            // Reverts an out-of-range wavelength; 0 is allowed because it marks an empty point.
            if (CurvePoints[editedRowIndex].Wavelength != 0 && (CurvePoints[editedRowIndex].Wavelength < wavelengthMin || CurvePoints[editedRowIndex].Wavelength > wavelengthMax))
            {
                CurvePoints[editedRowIndex].Wavelength = oldCellValue;
            }
            if (editedWavelength != 0)
                CurvePoints[editedRowIndex].MaxGDD = GetMaxGDD(CurvePoints[editedRowIndex].Wavelength);
            // Re-sorting runs only when the wavelength actually changed.
            if (CurvePoints[editedRowIndex].Wavelength != oldCellValue)
            {
                for (int i = 0; i < Globals.POINTS_PER_CURVE; i++)
                {
                    var newPoint = new CurvePoint(port);
                    newPoint.Wavelength = CurvePoints[i].Wavelength;
                    newPoint.GDD = CurvePoints[i].GDD;
                    newPoint.MaxGDD = CurvePoints[i].MaxGDD;
                    localCurvePoints.Add(newPoint);
                }
                // Sorting uses CurvePoint.CompareTo, which orders by wavelength alone, so empty
                // points sort first and are then dropped.
                localCurvePoints.Sort();
                foreach (CurvePoint point in localCurvePoints)
                {
                    var newPoint = new CurvePoint(port);
                    if (point.Wavelength != 0)
                    {
                        newPoint.Wavelength = point.Wavelength;
                        newPoint.GDD = point.GDD;
                        newPoint.MaxGDD = point.MaxGDD;
                        newList.Add(newPoint);
                    }
                }
                for (int i = newList.Count; i < Globals.POINTS_PER_CURVE; i++)
                {
                    var newPoint = new CurvePoint(port);
                    newPoint.Wavelength = 0;
                    newPoint.GDD = 0;
                    newPoint.MaxGDD = 0;
                    newList.Add(newPoint);
                }
                // Finds the new row of the edited wavelength. For example, rows 750, 820 and a
                // third row edited to 700 sort to 700, 750, 820, so editedRowIndex becomes 0.
                for (int i = 0; i < Globals.POINTS_PER_CURVE; i++)
                {
                    if (newList[i].Wavelength == editedWavelength)
                    {
                        editedRowIndex = i;
                    }
                    // Values are copied into the existing row objects instead of replacing them,
                    // keeping the grid rows bound to the same objects.
                    curvePoints[i].Wavelength = newList[i].Wavelength;
                    curvePoints[i].GDD = newList[i].GDD;
                    curvePoints[i].MaxGDD = newList[i].MaxGDD;
                }
                CurvePoints = curvePoints;
                // Puts the current cell on the edited point's wavelength column at its new
                // position.
                if (editedWavelength != 0)
                {
                    PointsDataGrid.SelectedCells.Clear();
                    PointsDataGrid.CurrentCell = new DataGridCellInfo(PointsDataGrid.Items[editedRowIndex], PointsDataGrid.Columns[0]);
                    if (PointsDataGrid.SelectedCells.Count == 0)
                    {
                        PointsDataGrid.SelectedCells.Add(PointsDataGrid.CurrentCell);
                    }
                }
            }            
        }

        /// <summary>
        /// Rebuilds CurveSeries from the points with a nonzero wavelength, keeping the first GDD
        /// for a repeated wavelength, ordered by wavelength. For each adjacent pair, it checks the
        /// sampled maxima that lie between the two wavelengths.
        /// </summary>
        private void CurvePointsLimiter()
        {
            SortedDictionary<int, int> dict = new SortedDictionary<int, int>();
            CurveSeries.Clear();
            if (CurvePoints != null)
            {
                // add CurvePoints to dictionary
                foreach (CurvePoint point in CurvePoints)
                {
                    if (point.Wavelength != 0)
                        if (!dict.ContainsKey(point.Wavelength))
                            dict.Add(point.Wavelength, point.GDD);
                }

                //add interpolated values to the dictionary for areas where curve points make transitions over the local max
                if (CurvePoints.Count > 1)
                {

                    // The straight line between a point and its successor is evaluated at each
                    // sampled wavelength in the closed range. For example, (700,1000) to
                    // (760,2000) gives about 1666.7 at 740, so a sampled maximum of 1500 there
                    // adds (740,1500).
                    foreach (CurvePoint point in CurvePoints.Take(CurvePoints.Count - 1))
                    {
                        if (point.Wavelength != 0)
                        {
                            // A zero horizontal distance gives slope 0, so the line is flat at
                            // this point's GDD.
                            int xDist = point.Wavelength - CurvePoints[CurvePoints.IndexOf(point) + 1].Wavelength;
                            int yDist = point.GDD - CurvePoints[CurvePoints.IndexOf(point) + 1].GDD;
                            double m;
                            if (xDist != 0)
                                m = (double)yDist / xDist;
                            else
                                m = 0;
                            //y = mx + b --> b = y - mx
                            double b = (point.Wavelength * -1 * m) + point.GDD;
                            // Samples are collected only when the next wavelength is not below
                            // this one, so a following empty row (wavelength 0) contributes
                            // nothing.
                            var WithinPointPairsLocalMaxList = new Dictionary<int, int>();
                            foreach (KeyValuePair<int, int> localMax in localMaxGDDCopy)
                            {
                                int nextWavelength = CurvePoints[CurvePoints.IndexOf(point) + 1].Wavelength;
                                if (localMax.Key >= point.Wavelength && localMax.Key <= nextWavelength)
                                    WithinPointPairsLocalMaxList.Add(localMax.Key, localMax.Value);
                            }
                            foreach (KeyValuePair<int, int> localMax in WithinPointPairsLocalMaxList)
                            {
                                double y = (m * localMax.Key) + b;
                                if (y > localMax.Value)
                                {
                                    // Wavelengths that are already curve points keep their own
                                    // GDD.
                                    if (!dict.ContainsKey(localMax.Key))
                                        dict.Add(localMax.Key, localMax.Value);
                                }
                            }
                        }
                    }
                }
                foreach (KeyValuePair<int, int> point in dict)
                {
                    CurveSeries.Append(point.Key, point.Value);
                }
            }
        }

        /// <summary>
        /// Saves the table into curve slot CurveNumber. Duplicate wavelengths block the save with a
        /// message. Otherwise the curve's name is read, the slot is deleted and renamed, and each
        /// nonzero point is written at its row index. tableAltered is cleared in both cases.
        /// </summary>
        private void SaveCurrentCurvePointsToLaser(int CurveNumber)
        {
            Updating = true;
            Mouse.OverrideCursor = Cursors.Wait;
            //check for duplicate wavelength curve points
            if (ListHasDuplicateWavelengths(CurvePoints))
            {
                MessageBox.Show("There are duplicate wavelength values in the curve table. \rThese settings cannot be transmitted to the laser.");
            }
            else
            {
                string s = String.Empty;
                port.GetParam("?CURVEN:" + CurveNumber.ToString(), out s);
                port.SendCommand("DELCURVE=" + CurveNumber.ToString());
                // The one-second pauses follow the delete and the rename, before the next command
                // is sent.
                System.Threading.Thread.Sleep(1000);

                port.SendCommand("SETCURVEN:" + CurveNumber.ToString() + "=" + s);
                System.Threading.Thread.Sleep(1000);
                foreach (CurvePoint curvePoint in CurvePoints)
                {
                    if (curvePoint.Wavelength != 0)
                    {
                        int BadReply = 0;
                        bool badTransmit = true;
                        while (badTransmit)
                        {
                            // Each point is written, then read back after 200 ms. A reply whose
                            // wavelength or GDD does not match, or that does not have two fields,
                            // causes a resend, up to three attempts per point.
                            port.SendCommand("SETCURVEPT:" + CurveNumber.ToString() + "=" + CurvePoints.IndexOf(curvePoint).ToString() + ":" + curvePoint.Wavelength.ToString() + ":" + curvePoint.GDD.ToString());
                            Thread.Sleep(200);
                            string reply="";
                            port.GetParam("?CURVEPT:" + CurveNumber.ToString("D") + "=" + CurvePoints.IndexOf(curvePoint).ToString("D"), out reply);
                            string[] split = reply.Split(new Char[] { ' ' } );
                            int w;
                            int g;
                            if (split.Length == 2)
                            {
                                if (!int.TryParse(split[0], out w))
                                    w = 0;
                                if (!int.TryParse(split[1], out g))
                                    g = 0;
                            }
                            else
                            {
                                w = 0;
                                g = 0;
                            }
                            if ((curvePoint.Wavelength != w) || (curvePoint.GDD != g))
                            {
                                if (++BadReply >= 3)
                                    badTransmit = false;
                            }
                            else
                                badTransmit = false;
                        }
                    }
                }
                // The table is reloaded from the laser, so the grid shows what was actually
                // stored.
                PopulateCurvePoints(CurveNumber);
            }
            tableAltered = false;
            Mouse.OverrideCursor = Cursors.Arrow;
            Updating = false;
        }

        #endregion Curve Table Methods
        #endregion

        #region Property Change Notification Methods
        protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool InstalledOnTablet
        {
            get { return installedOnTablet; }
            set
            {
                installedOnTablet = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("InstalledOnTablet"));
            }
        }
        public List<string> TheCurves
        {
            get { return theCurves; }
            set
            {
                theCurves = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("TheCurves"));
            }
        }
        /// <summary>
        /// Replacing the list rebinds the chart series and notifies the grid;
        /// CheckAndReorderCurvePoints assigns the same list back to force this refresh.
        /// </summary>
        public List<CurvePoint> CurvePoints
        {
            get { return curvePoints; }
            set
            {
                curvePoints = value;
                GDDSeries.DataSeries = CurveSeries;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("CurvePoints"));
            }
        }
        #endregion

        public bool Updating
        {
            get { return updating; }
            set
            {
                updating = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Updating"));
            }
        }

        public bool TableAutoTune
        {
            get { return tableAutoTune; }
            set
            {
                tableAutoTune = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("TableAutoTune"));
            }
        }
    
        #region internal classes
        /// <summary>
        /// A single table row. GDD is always kept at or below MaxGDD, and comparison orders points
        /// by wavelength only, for sorting.
        /// </summary>
        public class CurvePoint : System.IComparable, System.ComponentModel.INotifyPropertyChanged
        {
            private int wv = 0;
            private int gDD = 0;
            private ChameleonPort port;
            /// <summary>
            /// Starts at the laser's global maximum until GetMaxGDD supplies a value for the row's
            /// wavelength.
            /// </summary>
            int maxGDD = Globals.MAXIMUM_LASER_GDD;
            bool gDDIsTuning = false;
            bool wavelengthIsTuning = false;

            public CurvePoint(ChameleonPort pt)
            {
                port = pt;
            }
            public int Wavelength
            {
                get { return wv; }
                set
                {
                    wv = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Wavelength"));
                }
            }
            /// <summary>
            /// Values above the current maximum are stored as the maximum.
            /// </summary>
            public int GDD
            {
                get { return gDD; }
                set
                {
                    if (value > maxGDD)
                        gDD = maxGDD;
                    else
                        gDD = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("GDD"));
                }
            }
            /// <summary>
            /// Lowering the maximum also lowers a larger GDD through the GDD property, so the grid
            /// is notified. MaxGDD itself sends no change notification.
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
                    if (gDD > value)
                        GDD = value;
                }
            }
            public bool GDDIsTuning
            {
                get
                {
                    return gDDIsTuning;
                }
                set
                {
                    gDDIsTuning = value;
                    OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("GDDIsTuning"));
                }
            }

            /// <summary>
            /// Unlike the other properties, setting this raises no PropertyChanged.
            /// </summary>
            public bool WavelengthIsTuning
            {
                get
                {
                    return wavelengthIsTuning;
                }
                set
                {
                    wavelengthIsTuning = value;
                }
            }

            #region IComparable Members
            /// <summary>
            /// Orders by wavelength only. A non-CurvePoint argument fails the cast.
            /// </summary>
            public int CompareTo(Object obj)
            {
                CurvePoint newPoint = (CurvePoint)obj;
                if (this.Wavelength > newPoint.Wavelength)
                    return 1;
                else if (newPoint.Wavelength > this.Wavelength)
                    return -1;
                else
                    return 0;
            }
            #endregion

            #region INotifyPropertyChanged Members
            protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, e);
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            #endregion
        }
        #endregion
    }
}
