/*
 * Shows device parameters in a grid whose rows are LookUpRow objects and whose cells are Field
 * objects, and moves values between the grid, a GenericConnectionClass connection and
 * comma-separated text. A full refresh asks the connection for a parameter image with
 * ImageQueryString, and PopulateLookUpRows slices its entries, in enumeration order, into rows
 * sized to the grid's column count. Single cells are read or written through
 * Field.RetrieveFromMachine and Field.SaveToMachine. Each Field clamps its Text to its min and
 * max, and flags IsHighlighted when its value differs from retrievedValue. Connect must run before
 * any device traffic, and seedPrefix must be set before ImageQueryString, because the prefix is
 * folded in when that property is assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Threading;

using CommsLibrary;
using System.Collections.ObjectModel;

namespace WPFLibrary
{
    [ContentProperty("Columns")]
    public partial class ExtendedSpotShifterControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// rowsNullable, nullColumnIdentifier and nullRowString mark null rows: when rowsNullable
        /// is true and the column at index nullColumnIdentifier holds nullRowString, fields become
        /// placeholders. PopulateLookUpRows does this from that column to the end of the row, and
        /// UpdateDataGridWithFileData does it for that column only.
        /// </summary>
        public bool rowsNullable= false;
        public int nullColumnIdentifier = 0;
        public string nullRowString = string.Empty;
        /// <summary>
        /// Prepended to every query and command a Field sends, and to ImageQueryString at the
        /// moment that property is set; it is copied into each Field at creation, so a later change
        /// reaches only new fields.
        /// </summary>
        public string seedPrefix = string.Empty;
        /// <summary>
        /// Set only by Connect; a full refresh reads it without a null check, so Connect must come
        /// first.
        /// </summary>
        private GenericConnectionClass Port;

        /// <summary>
        /// Milliseconds a Field waits between writing a value and reading it back; copied into each
        /// Field at creation, so a change reaches only fields built by the next full refresh.
        /// </summary>
        private int interQueryDelay = 100;
        public int InterQueryDelay
        {
            get { return interQueryDelay; }
            set { interQueryDelay = value; }
        }

        private string imageQueryString;
        public string ImageQueryString
        {
            get { return imageQueryString; }
            // The prefix is joined here, not at query time: with seedPrefix "A" and value "B" the
            // stored query is "AB", and a later change of seedPrefix leaves it as it is.
            set { imageQueryString = seedPrefix + value; }
        }

        /// <summary>
        /// Reads and writes the grid's FontSize, which applies to the whole grid.
        /// </summary>
        public double ColumnFontSize
        {
            get { return DynamicDataGrid.FontSize; }
            set { DynamicDataGrid.FontSize = value; }
        }

        private bool isExtendedSpotShifter = false;
        /// <summary>
        /// Chooses how PopulateLookUpRows fills the last column: from the device when true, or with
        /// a blank read-only field when false; it takes effect at the next full refresh.
        /// </summary>
        public bool IsExtendedSpotShifter
        {
            get { return isExtendedSpotShifter; }
            set { isExtendedSpotShifter = value; }
        }

        public ExtendedSpotShifterControl()
        {
            InitializeComponent();
            // Makes the control its own binding source, so bindings in its XAML resolve against
            // properties such as LookUpRows.
            this.DataContext = this;
        }

        public void Connect(GenericConnectionClass _Dev)
        {
            Port = _Dev;
            // Field.port is static and shared by every Field of every instance of this control; it
            // serves any field whose devicePort is still null, while the per-field devicePort set
            // below takes precedence.
            Field.port = Port;
            foreach (LookUpRow row in LookUpRows)
                foreach (Field field in row.Fields)
                    field.devicePort = Port;
        }

        public void ViewSync()
        {
            // LookUpRows is a plain List whose Add and Clear raise no change notification, so the
            // grid's items are refreshed by hand here.
            DynamicDataGrid.Items.Refresh();
        }

        public void RefreshDataGridWithLaserData(bool SelectedRows)
        {
            if (SelectedRows)
            {
                // Fields is indexed by each cell's column DisplayIndex, so cells map to the right
                // fields only while the display order matches the order in which fields were added
                // to the row. Read-only cells and null placeholders are skipped.
                foreach (DataGridCellInfo A_CELL in DynamicDataGrid.SelectedCells)
                {
                    if (!((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].IsReadOnly && !((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].nullFlag) ((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].RetrieveFromMachine();
                }
            }
            else
            {
                Dictionary<string, GenericConnectionClass.ParamLineSplit> lookupImage = new Dictionary<string, GenericConnectionClass.ParamLineSplit>();

                // With no connection the existing rows are kept unchanged.
                if (Port.Connected)
                {
                    Port.GetParam(imageQueryString, out lookupImage);
                    // The rows are rebuilt rather than updated, so field state such as nullFlag or
                    // highlighting from an earlier load is discarded.
                    LookUpRows.Clear();
                    PopulateLookUpRows(lookupImage);
                    // PopulateLookUpRows creates fields without a devicePort, so each new field is
                    // bound to the current port here.
                    foreach (LookUpRow row in LookUpRows)
                        foreach (Field field in row.Fields)
                            field.devicePort = Port;
                }
            }
        }

        public void UploadDataGridToLaser(bool SelectedRows)
        {
            if (SelectedRows)
            {
                foreach (DataGridCellInfo A_CELL in DynamicDataGrid.SelectedCells)
                {
                    // Null placeholders are not skipped here, but SaveToMachine itself sends
                    // nothing for them.
                    if(!((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].IsReadOnly)  ((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].SaveToMachine();
                }
            }
            else
            {
                foreach (LookUpRow row in LookUpRows)
                {
                    foreach (Field field in row.Fields)
                    {
                        // Each call sleeps queryDelay and then reads back, so the loop blocks the
                        // calling thread for at least the number of writable fields times
                        // queryDelay: 10 fields at 100 ms take over a second.
                        if (!field.IsReadOnly) field.SaveToMachine();
                    }
                }
            }
        }

        public string AppendTableToString(string inputString, bool SelectedRows)
        {
            if (SelectedRows)
            {
                foreach (DataGridCellInfo A_CELL in DynamicDataGrid.SelectedCells)
                {
                    // One line per cell. A read-only cell gives query plus text, and other cells
                    // give command plus text (current state for booleans), so "X=" and "5" give "X=5".
                    if (((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].IsReadOnly)  inputString += ((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].query;
                    else inputString += ((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].command;
                    inputString += ((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].type == NumberType.Boolean ? (((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].State ? "1" : "0") : ((LookUpRow)A_CELL.Item).Fields[A_CELL.Column.DisplayIndex].Text;
                    inputString += "\r\n";
                }
            }
            else
            {
                // Whole-table export writes one comma-separated line per row. Text and numeric
                // fields are written as their Text, and booleans as "True" or "False", which
                // UpdateDataGridWithFileData reads back through its case-insensitive TRUE test.
                foreach (LookUpRow row in LookUpRows)
                {
                    foreach (Field field in row.Fields)
                    {
                        if(field.type != NumberType.Boolean)
                        {
                            inputString = inputString + field.Text + ",";
                        }
                        else inputString = inputString + field.State.ToString() + ",";
                    }
                    // TrimEnd removes every trailing comma, so trailing empty fields vanish:
                    // fields "H", "5", "" give "H,5,," and then "H,5". Such short lines take the
                    // shorter branch of UpdateDataGridWithFileData.
                    inputString = inputString.TrimEnd(',');
                    inputString += "\r\n";
                }
            }
            return inputString;
        }

        public void UpdateDataGridWithFileData(ArrayList lines)
        {
            // The foreach casts each entry of lines to string, so a non-string entry throws.
            foreach (string line in lines)
            {
                string[] items = line.Split(',');

                // Lines with at least as many items as columns set every field after the header,
                // and extra items are ignored; shorter lines set only as many fields as they have
                // items.
                if (items.Length >= DynamicDataGrid.Columns.Count)
                {
                    string rowHeading = items[0];

                    foreach (LookUpRow row in LookUpRows)
                    {
                        // Rows are matched by the header field's Text, and every row with that
                        // heading is updated; the header column itself is never written.
                        if (row.Fields[0].Text == rowHeading)
                        {
                            for (int i = 1; i < row.Fields.Count; i++)
                            {
                                // Boolean fields take any case of "true" as true and anything else
                                // as false. Other fields go through the Text setter, which clamps
                                // to min and max and highlights values that differ from
                                // retrievedValue.
                                if (row.Fields[i].type != NumberType.Boolean) 
                                {
                                    // Only this column becomes a placeholder; unlike
                                    // PopulateLookUpRows, the later columns of the row are still
                                    // loaded from the line. nullFlag is set before Text so "0"
                                    // skips clamping and value highlighting. Nothing in this
                                    // control clears nullFlag; a full refresh rebuilds the fields.
                                    if (rowsNullable && (i == nullColumnIdentifier && items[i] == nullRowString))
                                    {
                                        row.Fields[i].command = "Empty";
                                        row.Fields[i].query = "Empty";
                                        row.Fields[i].nullFlag = true;
                                        row.Fields[i].Text = "0";
                                    }
                                    else row.Fields[i].Text = items[i];
                                }
                                else row.Fields[i].State = (items[i].ToUpper() == "TRUE" ? true : false);
                            }
                        }
                    }
                }
                else
                {
                    string rowHeading = items[0];

                    foreach (LookUpRow row in LookUpRows)
                    {
                        if (row.Fields[0].Text == rowHeading)
                        {
                            // items.Length is below the column count here, and a populated row
                            // holds one field per column, so i stays within both arrays.
                            for (int i = 1; i < items.Length; i++)
                            {
                                if (row.Fields[i].type != NumberType.Boolean)
                                {
                                    if (rowsNullable && (i == nullColumnIdentifier && items[i] == nullRowString))
                                    {
                                        row.Fields[i].command = "Empty";
                                        row.Fields[i].query = "Empty";
                                        row.Fields[i].nullFlag = true;
                                        row.Fields[i].Text = "0";
                                    }
                                    else row.Fields[i].Text = items[i];
                                }
                                else row.Fields[i].State = (items[i].ToUpper() == "TRUE" ? true : false);
                            }
                        }
                    }
                }
            }
        }

        public void ClearSelections()
        {
            DynamicDataGrid.SelectedCells.Clear();
        }

        private List<LookUpRow> lookUpRows = new List<LookUpRow>();

        public List<LookUpRow> LookUpRows
        {
            get { return lookUpRows; }
            set
            {
                lookUpRows = value;
                // Only replacing the whole list notifies listeners; changes to its contents do
                // not.
                OnPropertyChanged(new PropertyChangedEventArgs("LookUpRows"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {             
                PropertyChanged(this, e);
            }
        }

        public ObservableCollection<DataGridColumn> Columns
        {
            get
            {
                // Returns the grid's own collection, so with the ContentProperty attribute,
                // columns declared as content of this control in XAML are added straight to the
                // grid.
                return DynamicDataGrid.Columns;
            }
            set
            {
                // Assigning a collection copies its columns into the grid after clearing it, so
                // the grid keeps its own collection instance.
                DynamicDataGrid.Columns.Clear();
                foreach (DataGridColumn column in value)
                {
                    DynamicDataGrid.Columns.Add(column);
                }
            }
        }

        /// <summary>
        /// With N grid columns, the first entry of a row supplies both the read-only header, from
        /// its key, and column 1, from its value; each later entry supplies one more column. In
        /// extended mode a row holds N fields, so with N = 4 it takes three entries. Otherwise it
        /// holds N - 1 device fields plus a blank last field, so with N = 4 it takes two entries. A
        /// row is added only when full, so leftover entries at the end are dropped.
        /// </summary>
        private void PopulateLookUpRows(Dictionary<string, GenericConnectionClass.ParamLineSplit> imageEntries)
        {
            // rowCheck records that the current row was found null, and t is the index of the next
            // column to fill; both restart at each new row.
            bool rowCheck = false;
            int t = 0;
            LookUpRow row = null;
            foreach (KeyValuePair<string, GenericConnectionClass.ParamLineSplit> kvp in imageEntries)
            {
                Field field = null;
                if (t == 0)
                {
                    row = new LookUpRow();
                    rowCheck = false;
                    field = new Field(kvp.Key, kvp.Key, NumberType.Text);
                    // IsReadOnly is set before Text so the header text is not clamped against min
                    // and max, which are still 0 here.
                    field.IsReadOnly = true;
                    field.seedPrefix = seedPrefix;
                    field.queryDelay = InterQueryDelay;

                    string[] chopped = kvp.Key.Split(':');
                    if (chopped.Length == 3) // confirm it's of a form like "Angle:C mA:50.00"
                    {
                        // The third part, minus trailing '=' signs, becomes the heading.
                        // retrievedValue is parsed from it so the header is not highlighted, and
                        // double.TryParse leaves 0 when it does not parse.
                        string extraction = chopped[2].TrimEnd('=');

                        // cheeky bit here to scoop up the double value of the retrieved parameter
                        try
                        {
                            double.TryParse(extraction, NumberStyles.Any,
                                CultureInfo.InvariantCulture, out field.retrievedValue);
                        }
                        catch
                        {
                            field.retrievedValue = Double.NaN;
                        }

                        field.Text = extraction;
                    }
                    else // the entry has an uncool format! set it to normal
                    {
                        // Text is set before retrievedValue becomes NaN, so the highlight is
                        // computed against the earlier 0 and stays off.
                        field.Text = "Unknown";
                        field.retrievedValue = double.NaN;
                    }
                    row.Fields.Add(field);
                    t++;
                }

                // The t == 0 block has no else, so the same entry falls through here with t = 1
                // and also supplies column 1.
                if (isExtendedSpotShifter)
                {
                    if (t < DynamicDataGrid.Columns.Count)
                    {
                        if (rowsNullable)
                        {
                            // When the entry in column nullColumnIdentifier reads nullRowString,
                            // that field and the later fields of the same row become placeholders
                            // with query "Empty" and nullFlag set, and SaveToMachine never sends them.
                            if (t == nullColumnIdentifier | rowCheck)
                            {
                                // t is at least 1 here, so a nullColumnIdentifier of 0 never
                                // matches. Trailing spaces are trimmed from the value before it is
                                // compared with nullRowString.
                                if (t == nullColumnIdentifier)
                                {
                                    string pa = kvp.Value.ActualValue.TrimEnd(' ');
                                    if (pa == nullRowString) rowCheck = true;
                                }

                                if (rowCheck)
                                {
                                    field = new Field("Empty", kvp.Key, NumberType.Text);
                                    field.nullFlag = true;
                                    field.Text = "0";
                                }
                            }
                        }

                        if (!rowCheck)
                        {
                            // Checkbox columns give Boolean fields. Otherwise a value containing
                            // '.' gives FloatingPoint and any other value gives Integer, so "2.50"
                            // is saved with two decimals and "25" as a whole number.
                            NumberType varType = NumberType.Text; // what are we trying to decipher?
                            if (DynamicDataGrid.Columns[t] is DataGridCheckBoxColumn) varType = NumberType.Boolean;
                            else
                            {
                                if (kvp.Value.ActualValue.Contains("."))
                                {
                                    varType = NumberType.FloatingPoint;
                                }
                                else varType = NumberType.Integer;
                            }

                            string commandVersion = kvp.Key.TrimEnd('=');
                            // Key "X=" gives query "?X" and command "X=", so a read sends
                            // seedPrefix plus "?X" and a write sends seedPrefix plus "X=" plus the
                            // value.
                            field = new Field("?" + commandVersion, kvp.Key, varType);
                            // Range, retrievedValue and prefix are all set before Text, so the
                            // Text setter clamps against the real range and compares with the
                            // device's value. With range "[0;50]" and value "60", Text becomes
                            // "50" and the cell is highlighted because 50 differs from 60.
                            SplitRangeValues(kvp.Value.Range, out field.min, out field.max);
                            field.seedPrefix = seedPrefix;
                            field.queryDelay = InterQueryDelay;

                            string val = kvp.Value.ActualValue.TrimEnd(' ');
                            try
                            {
                                double.TryParse(val, NumberStyles.Any,
                                    CultureInfo.InvariantCulture, out field.retrievedValue);
                            }
                            catch
                            {
                                field.retrievedValue = Double.NaN;
                            }

                            field.Text = val;
                        }
                        row.Fields.Add(field);
                        // Pre-increment: after the last column is filled the row is complete and
                        // added, and t returns to 0 so the next entry starts a new row.
                        if (++t == DynamicDataGrid.Columns.Count)
                        {
                            LookUpRows.Add(row);
                            t = 0;
                        }
                    }
                }
                else
                {
                    // Here the last grid column gets no device value: columns 1 to N - 2 are
                    // filled from entries, then a blank read-only field is appended as column N -
                    // 1.
                    if (t < DynamicDataGrid.Columns.Count - 1)
                    {
                        if (rowsNullable)
                        {
                            // Same null-row handling as the extended branch above.
                            if (t == nullColumnIdentifier | rowCheck)
                            {
                                if (t == nullColumnIdentifier)
                                {
                                    string pa = kvp.Value.ActualValue.TrimEnd(' ');
                                    if (pa == nullRowString) rowCheck = true;
                                }

                                if (rowCheck)
                                {
                                    field = new Field("Empty", kvp.Key, NumberType.Text);
                                    field.nullFlag = true;
                                    field.Text = "0";
                                }
                            }
                        }

                        if (!rowCheck)
                        {
                            NumberType varType = NumberType.Text; // what are we trying to decipher?
                            if (DynamicDataGrid.Columns[t] is DataGridCheckBoxColumn) varType = NumberType.Boolean;
                            else
                            {
                                if (kvp.Value.ActualValue.Contains("."))
                                {
                                    varType = NumberType.FloatingPoint;
                                }
                                else varType = NumberType.Integer;
                            }

                            string commandVersion = kvp.Key.TrimEnd('=');
                            field = new Field("?" + commandVersion, kvp.Key, varType);
                            SplitRangeValues(kvp.Value.Range, out field.min, out field.max);
                            field.seedPrefix = seedPrefix;
                            field.queryDelay = InterQueryDelay;

                            string val = kvp.Value.ActualValue.TrimEnd(' ');
                            try
                            {
                                double.TryParse(val, NumberStyles.Any,
                                    CultureInfo.InvariantCulture, out field.retrievedValue);
                            }
                            catch
                            {
                                field.retrievedValue = Double.NaN;
                            }

                            field.Text = val;
                        }
                        row.Fields.Add(field);
                        if (++t == DynamicDataGrid.Columns.Count - 1)
                        {
                            // The blank field is read-only, so cell refresh and upload skip it,
                            // and its empty Text is dropped from the whole-table export line.
                            Field blankField = new Field(string.Empty, string.Empty, NumberType.Text);
                            blankField.Text = string.Empty;
                            blankField.IsReadOnly = true;
                            row.Fields.Add(blankField);

                            LookUpRows.Add(row);
                            t = 0;
                        }
                    }
                }
            }
        }

        public class LookUpRow : INotifyPropertyChanged
        {
            /// <summary>
            /// One Field per grid column, header first; the Fields setter notifies, but adding to
            /// the list does not.
            /// </summary>
            public List<Field> fields = new List<Field>();

            public List<Field> Fields
            {
                get { return fields; }
                set
                {
                    fields = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Fields"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }
        }

        /// <summary>
        /// One grid cell: query and command strings, a type that picks the wire format, a range,
        /// and retrievedValue, the last value read from the image or sent, against which edits are
        /// highlighted.
        /// </summary>
        public class Field : INotifyPropertyChanged
        {
            /// <summary>
            /// Serves fields that have no devicePort; the most recent Connect call sets it.
            /// </summary>
            public static GenericConnectionClass port;
            /// <summary>
            /// Takes precedence over the static port when set.
            /// </summary>
            public GenericConnectionClass devicePort;
            public string seedPrefix;
            /// <summary>
            /// query is sent to read the value, and command, followed by the value, is sent to
            /// write it; both get seedPrefix first. Null placeholders hold "Empty" in both.
            /// </summary>
            public string query;
            public string text;
            public string command;
            public ExtendedSpotShifterControl.NumberType type;
            public bool state, writeFailed;
            /// <summary>
            /// min and max bound Text for writable, non-null fields. retrievedValue is the
            /// reference for IsHighlighted; SaveToMachine updates it, but RetrieveFromMachine does
            /// not.
            /// </summary>
            public double min, max,retrievedValue;
            public int queryDelay = 100;
            private bool isReadOnly = false;
            /// <summary>
            /// Marks a null placeholder: it skips clamping and value highlighting, and
            /// SaveToMachine sends nothing for it.
            /// </summary>
            public bool nullFlag=false;
            public Field(string Querystring, string Commandstring, ExtendedSpotShifterControl.NumberType _type)
            {
                query = Querystring;
                command = Commandstring;
                type = _type;
                writeFailed = false;
            }

            public string Text
            {
                get { return text; }
                set
                {
                    // free floating range check!
                    text = value.ToString(CultureInfo.InvariantCulture);
                    // Text that does not parse gives refinedValue 0 through double.TryParse. max
                    // is tested before min, so if min exceeds max the result ends at min. With
                    // range 0..50, "75" becomes "50", "-3" becomes "0", and "abc" stays "abc" with
                    // refinedValue 0.
                    double refinedValue;
                    try
                    {
                        double.TryParse(text, NumberStyles.Any,
                        CultureInfo.InvariantCulture, out refinedValue);
                    }
                    catch
                    {
                        refinedValue = Double.NaN;
                    }
                    if (!IsReadOnly&&!nullFlag)
                    {
                        if (refinedValue > max)
                        {
                            refinedValue = max;
                            text = max.ToString(CultureInfo.InvariantCulture);
                        }

                        if (refinedValue < min)
                        {
                            refinedValue = min;
                            text = min.ToString(CultureInfo.InvariantCulture);
                        }
                    }

                    // Any nonzero value sets State, so "1" or "2.5" gives true. The State setter
                    // computes a boolean highlight, which the next line overrides for non-null
                    // fields by comparing numbers; null placeholders keep the State-based
                    // highlight.
                    State = refinedValue == 0 ? false : true;
                    if(!nullFlag) IsHighlighted = retrievedValue != refinedValue ? true : false;
                    OnPropertyChanged(new PropertyChangedEventArgs("Text"));
                }
            }

            public bool State
            {
                get { return state; }
                set
                {
                    state = value;
                    // A boolean field is highlighted when its on/off state differs from whether
                    // retrievedValue is nonzero; a NaN retrievedValue counts as nonzero.
                    bool retrievedState = (retrievedValue == 0) ? false : true;
                    IsHighlighted = retrievedState != state ? true : false;

                    OnPropertyChanged(new PropertyChangedEventArgs("State"));
                }
            }

            private bool isHighlighted = false;
            public bool IsReadOnly
            {
                get
                {
                    return isReadOnly;
                }
                set
                {
                    isReadOnly = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsReadOnly"));
                }
            }

            public bool IsHighlighted
            {
                get
                {
                    return isHighlighted;
                }
                set
                {
                    isHighlighted = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsHighlighted"));
                }
            }

            public virtual void SaveToMachine()
            {
                if (!nullFlag)
                {
                    // attempt stays 0 when Text does not parse, so unparsable text is sent as 0.
                    double attempt = 0;
                    try
                    {
                        switch (type)
                        {
                            case ExtendedSpotShifterControl.NumberType.Boolean:
                                attempt = State ? 1 : 0;
                                break;
                            default: double.TryParse(Text, NumberStyles.Any,
                            CultureInfo.InvariantCulture, out attempt);
                                break;
                        }

                    }
                    catch
                    {
                        // optional
                    }
                    // retrievedValue takes the sent value before sending, so after the read-back
                    // below the cell stays highlighted only if the device reports something else.
                    retrievedValue = attempt;

                    switch (type)
                    {
                        // The int cast truncates toward zero, so Text "5.7" sends the command plus
                        // "5".
                        case ExtendedSpotShifterControl.NumberType.Integer:
                            (devicePort ?? port).SendCommand(seedPrefix + command + ((int)attempt).ToString("D", CultureInfo.InvariantCulture));

                            break;
                        // Two decimals are always sent, so 3.14159 goes out as "3.14".
                        case ExtendedSpotShifterControl.NumberType.FloatingPoint:
                            (devicePort ?? port).SendCommand(seedPrefix + command + attempt.ToString("F2", CultureInfo.InvariantCulture));
                            break;
                        case ExtendedSpotShifterControl.NumberType.Boolean:
                            (devicePort ?? port).SendCommand(seedPrefix + command + (state == true ? "1" : "0"));
                            break;
                        // Text fields send nothing but still wait and read back below.
                        default: break;
                    }

                    // The wait blocks the calling thread before the read-back.
                    Thread.Sleep(queryDelay);
                    RetrieveFromMachine();
                }
            }

            /// <summary>
            /// GetParam writes the reply straight into the text backing field. Assigning it back
            /// through Text then runs clamping, State, highlighting and the change notification,
            /// which the plain field write skips.
            /// </summary>
            public virtual void RetrieveFromMachine()
            {
                (devicePort ?? port).GetParam(seedPrefix + query, out text);
                Text = text;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }
        }

        /// <summary>
        /// Chooses how SaveToMachine formats a value: Text is not sent, Integer as a whole number,
        /// FloatingPoint with two decimals, and Boolean as 1 or 0.
        /// </summary>
        [Flags]
        public enum NumberType { Text, Integer, FloatingPoint, Boolean };

        /// <summary>
        /// Reads a range such as "[0;50]": surrounding whitespace, trailing ']' and leading '[' are
        /// removed, and the rest is split at ';'.
        /// </summary>
        private void SplitRangeValues(string inputString, out double minValue, out double maxValue)
        {
            inputString = inputString.Trim();
            inputString = inputString.TrimEnd(']');
            inputString = inputString.TrimStart('[');
            string[] splitStrings = inputString.Split(';');

            // Anything but exactly two parsable parts gives the range 0 to 1000. If either part
            // fails, both are reset, so "[5;x]" gives 0 to 1000, not 5 to 1000. Parsing uses the
            // invariant culture, so the decimal separator is '.'.
            if (splitStrings.Length == 2)
            {
                if (!double.TryParse(splitStrings[0], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out minValue) ||
                    !double.TryParse(splitStrings[1], NumberStyles.Any,
                        CultureInfo.InvariantCulture, out maxValue))
                {
                    // if you fail either parse then default to some big number.
                    minValue = 0;
                    maxValue = 1000;
                }
            }
            else
            {
                minValue = 0;
                maxValue = 1000;
            }
        }
    }
}
