/*
 * A WPF user control that lists device parameters as rows in a data grid and moves their values
 * between the grid, a connected device and lines of text. Rows are built from the dictionary
 * returned by one bulk query through the connection. Each row then reads or writes its own value
 * with GetParam or SendCommand, with seedPrefix put in front of the key. Each row keeps the last
 * value it read and is highlighted when its edited text parses to a different number. Port must be
 * set through Connect before refreshing all rows, because that path reads Port.Connected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using CommsLibrary;

namespace WPFLibrary
{
    [ContentProperty("Columns")]
    public partial class EPROMControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing list for EPROMRows. List&lt;T&gt; raises no collection-change events, so adding
        /// or clearing rows in place does not by itself notify a bound view; ViewSync makes the
        /// grid re-read its items.
        /// </summary>
        public List<Field> epromRows = new List<Field>();
        GenericConnectionClass Port;

        // New INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copied into each Field when the row is created, so changing it later affects only new
        /// rows and later assignments to ImageQueryString.
        /// </summary>
        public String seedPrefix = String.Empty;
        private string imageQueryString;

        /// <summary>
        /// Delay in milliseconds given to each new row's queryDelay; Field.SaveToMachine sleeps
        /// this long before reading the value back.
        /// </summary>
        private int interQueryDelay = 100;

        public EPROMControl()
        {
            InitializeComponent();

            // Lets bindings in the control's XAML resolve against its own properties, such as
            // EPROMRows.
            this.DataContext = this;
        }

        public string ImageQueryString
        {
            get => imageQueryString;
            // The prefix is added when the value is stored, so the getter returns the prefixed
            // string: with seedPrefix "A", assigning "X" stores "AX". seedPrefix must be set
            // before this is assigned.
            set => imageQueryString = seedPrefix + value;
        }
        public int InterQueryDelay
        {
            get => interQueryDelay;
            set => interQueryDelay = value;
        }
        /// <summary>
        /// Stores the connection and also sets the static Field.port, which every row without its
        /// own devicePort uses. Rows created later get Port in PopulateEEPROMSettings.
        /// </summary>
        public void Connect(GenericConnectionClass _Dev)
        {
            Port = _Dev;
            // Rows of this control use this connection; the static port serves rows that have none.
            Field.port = Port;
            foreach (Field row in epromRows)
                row.devicePort = Port;
        }
        public void ViewSync()
        {
            EPROMDataGrid.Items.Refresh();
        }
        /// <summary>
        /// With SelectedRows, each selected cell's row is re-read on its own, so a row with two
        /// selected cells is read twice. Otherwise one bulk query rebuilds the whole list.
        /// </summary>
        public void RefreshDataGridWithLaserData(bool SelectedRows)
        {
            if (SelectedRows)
            {
                foreach (DataGridCellInfo cell in EPROMDataGrid.SelectedCells)
                {
                    ((Field)cell.Item).RetrieveFromMachine();
                }
            }
            else
            {
                Dictionary<string, GenericConnectionClass.ParamLineSplit> imageEntries = new Dictionary<string, GenericConnectionClass.ParamLineSplit>();

                if (Port.Connected)
                {
                    // The list is cleared only after GetParam returns and then rebuilt from the
                    // entries. When the port is not connected, the existing rows stay as they are.
                    Port.GetParam(imageQueryString, out imageEntries);
                    EPROMRows.Clear();
                    PopulateEEPROMSettings(imageEntries);
                }
            }
        }
        /// <summary>
        /// Only writable rows are sent. Each SaveToMachine sleeps queryDelay and then reads back,
        /// so uploading n rows blocks the calling thread for at least n times queryDelay
        /// milliseconds.
        /// </summary>
        public void UploadDataGridToLaser(bool SelectedRows)
        {
            if (SelectedRows)
            {
                foreach (DataGridCellInfo cell in EPROMDataGrid.SelectedCells)
                {
                    if (!((Field)cell.Item).IsReadOnly)
                        ((Field)cell.Item).SaveToMachine();
                }
            }
            else
            {
                foreach (Field item in EPROMRows)
                {
                    if (!item.IsReadOnly)
                        item.SaveToMachine();
                }
            }
        }
        /// <summary>
        /// Appends one line per row as "key,text\r\n", then one extra blank line. The key is the
        /// query for read-only rows and the command for the others, e.g. command "X=" with text "5"
        /// gives "X=,5". UpdateDataGridWithFileData reads back the same format.
        /// </summary>
        public string AppendTableToString(string inputString, bool SelectedRows)
        {
            if(SelectedRows)
            {
                // append the currently selected cells to the passed string.
                foreach (var cell in EPROMDataGrid.SelectedCells)
                {
                    if (((Field)cell.Item).IsReadOnly)
                        inputString = inputString + ((Field)cell.Item).query + ",";
                    else
                        inputString = inputString + ((Field)cell.Item).command + ","; 
                
                    inputString = inputString + ((Field)cell.Item).Text;
                    inputString = inputString + "\r\n";
                }
            }
            else
            {
                // append all the cells in the table to the passed string.
                foreach (var item in EPROMRows)
                {
                    if (item.IsReadOnly)
                        inputString = inputString + item.query + ",";
                    else
                        inputString = inputString + item.command + ",";

                    inputString = inputString + item.Text;
                    inputString = inputString + "\r\n";
                }
            }
            inputString = inputString + "\r\n";

            return inputString;
        }
        /// <summary>
        /// Each line is split on commas and only the first two parts are used, so a value that
        /// contains a comma is cut at that comma. Lines without a comma are skipped. The left part
        /// is matched against both query and command of every row. Only writable rows take the
        /// value, and only Text changes: nothing is sent to the device, but the row's highlight is
        /// recomputed.
        /// </summary>
        public void UpdateDataGridWithFileData(ArrayList lines)
        {
            foreach (String s in lines)
            {
                String[] cmd_query_string = s.Split(new char[] { ',' });

                if (cmd_query_string.Length < 2)
                    continue;

                String cmd_query_lhs_string = cmd_query_string[0];
                String cmd_query_rhs_string = cmd_query_string[1];

                foreach (Field FieldRow in EPROMRows)
                {
                    if (cmd_query_lhs_string == FieldRow.query || cmd_query_lhs_string == FieldRow.command)
                    {
                        if (!FieldRow.IsReadOnly)
                            FieldRow.Text = cmd_query_rhs_string;
                    }
                }
            }
        }
        public void ClearSelections()
        {
            EPROMDataGrid.SelectedCells.Clear();
        }
        /// <summary>
        /// Replacing the list raises PropertyChanged so a binding to this property picks up the new
        /// list.
        /// </summary>
        public List<Field> EPROMRows
        {
            get
            {
                return epromRows;
            }
            set
            {
                epromRows = value;
                OnPropertyChanged(new PropertyChangedEventArgs("EPROMRows"));
            }
        }
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #region Columns DP
        /// <summary>
        /// Gets or sets the collection of data grid columns.
        /// </summary>
        /// <returns>
        /// An observable collection that holds the data grid columns. The default is an empty collection.
        /// </returns>
        public ObservableCollection<DataGridColumn> Columns
        {
            get
            {
                return EPROMDataGrid.Columns;
            }
            // ContentProperty on the class names this property as the XAML content target. The
            // setter copies the given columns into the grid's own collection in place of the old
            // ones.
            set
            {
                EPROMDataGrid.Columns.Clear();
                foreach (DataGridColumn column in value)
                {
                    EPROMDataGrid.Columns.Add(column);
                }
            }
        }
        #endregion

        /// <summary>
        /// A key starting with "?" becomes a read-only row whose query is the key, with an empty
        /// command. Any other key becomes a writable row, e.g. "ABC=" gives command "ABC=" and
        /// query "?ABC". In both cases the type is FloatingPoint when the value text contains a
        /// '.'.
        /// </summary>
        void PopulateEEPROMSettings(Dictionary<string, GenericConnectionClass.ParamLineSplit> imageEntries)
        {
            foreach (KeyValuePair<string, GenericConnectionClass.ParamLineSplit> entry in imageEntries)
            {
                if (entry.Key.StartsWith("?"))
                {
                    NumberType type = (entry.Value.ActualValue.Contains(".") ? NumberType.FloatingPoint : NumberType.Integer);

                    Field newEntity = new Field(entry.Key, "", type, true);

                    newEntity.seedPrefix = this.seedPrefix;
                    newEntity.queryDelay = this.InterQueryDelay;
                    string actualString = entry.Value.ActualValue.TrimEnd(new char[] { ' ' });
                    try
                    {
                        // On text it cannot parse, TryParse sets retrievedValue to 0 rather than
                        // throwing.
                        double.TryParse(actualString, NumberStyles.Any, CultureInfo.InvariantCulture, out newEntity.retrievedValue);
                    }
                    catch
                    {
                        // Just reset the value if conversion fails
                        newEntity.retrievedValue = Double.NaN;
                    }
                    newEntity.devicePort = Port;
                    // Decimal places are counted from the digits after the first '.', e.g. "12.50"
                    // gives 2. Without a dot, decPlaces stays 0.
                    int dot = actualString.IndexOf('.');
                    if (dot >= 0)
                        newEntity.decPlaces = actualString.Length - dot - 1;
                    // Set after retrievedValue so the Text setter parses the same string, finds
                    // the same number, and the new row starts unhighlighted.
                    newEntity.Text = actualString;
                    EPROMRows.Add(newEntity);
                }
                else
                {
                    NumberType type = (entry.Value.ActualValue.Contains(".") ? NumberType.FloatingPoint : NumberType.Integer);
                    // TrimEnd removes every trailing '=', not just one.
                    string commandString = entry.Key.TrimEnd(new Char[] { '=' });

                    Field newEntity = new Field("?" + commandString, entry.Key, type, false);

                    // Read-only rows skip this and take decPlaces from their current value text.
                    SplitRangeValues(entry.Value.Range, out newEntity.min, out newEntity.max, out newEntity.decPlaces);
                    newEntity.devicePort = Port;
                    newEntity.seedPrefix = this.seedPrefix;
                    newEntity.queryDelay = this.InterQueryDelay;
                    string actualString = entry.Value.ActualValue.TrimEnd(new char[] { ' ' });
                    try
                    {
                        double.TryParse(actualString, NumberStyles.Any, CultureInfo.InvariantCulture, out newEntity.retrievedValue);
                    }
                    catch
                    {
                        // Just reset the value if conversion fails
                        newEntity.retrievedValue = Double.NaN;
                    }
                    // Same ordering as the read-only branch: the row starts unhighlighted.
                    newEntity.Text = actualString;
                    EPROMRows.Add(newEntity);
                }
            }
        }

        /// <summary>
        /// Expects "[min;max]". Whitespace and the brackets are stripped, then the text is split on
        /// ';'. For example, "[0.0;10.25]" gives min 0, max 10.25 and 2 decimal places, counted
        /// from the max text. Any other number of parts gives 0, 1000 and 1.
        /// </summary>
        void SplitRangeValues(string inputString, out double minValue, out double maxValue, out int decimalPlaces)
        {
            inputString = inputString.Trim();
            inputString = inputString.TrimEnd(new char[] { ']' });
            inputString = inputString.TrimStart(new char[] { '[' });
            String[] stringValues = inputString.Split(new char[] { ';' });

            if (stringValues.Length == 2)
            {
                // go through this section, splitting the range string in to its component parts.

                if (!Double.TryParse(stringValues[0], NumberStyles.Any, CultureInfo.InvariantCulture, out minValue) ||
                    !Double.TryParse(stringValues[1], NumberStyles.Any, CultureInfo.InvariantCulture, out maxValue))
                {
                    // If either bound fails to parse, both fall back to the defaults, but the
                    // decimal places are still taken from the max text.
                    minValue = 0.0;
                    maxValue = 1000.0;
                }

                String[] decPoint = stringValues[1].Split(new char[] { '.' });
                // A max with no '.' or with more than one '.' gives 1 decimal place, e.g.
                // "[0;100]" gives 1.
                if (decPoint.Length == 2)
                {
                    String decPlaces = decPoint[1];
                    decimalPlaces = (ushort)decPlaces.Length;
                }
                else
                    decimalPlaces = 1;
            }
            else
            {
                minValue = 0.0;
                maxValue = 1000.0;
                decimalPlaces = 1;
            }
        }

        /// <summary>
        /// Chooses how a row's value is formatted for sending and display: Integer truncates to a
        /// whole number, FloatingPoint uses decPlaces digits.
        /// </summary>
        [Flags]
        public enum NumberType
        {
            Integer = 0x00,
            FloatingPoint = 0x01
        }

        /// <summary>
        /// One grid row: a query used to read, a command used to write, the last value read and the
        /// display text. It raises PropertyChanged for Text, IsReadOnly and IsHighlighted so the
        /// grid updates.
        /// </summary>
        public class Field : INotifyPropertyChanged
        {
            /// <summary>
            /// Fallback connection for rows whose devicePort is null. It is shared by rows of every
            /// control, and the last Connect call sets it.
            /// </summary>
            public static GenericConnectionClass port;
            public GenericConnectionClass devicePort;
            public String seedPrefix;
            public String query;
            public String text;
            public String command;

            public int queryDelay = 100;

            public NumberType type;
            private bool isReadOnly;
            public int decPlaces;
            public double min;
            public double max;
            public bool writeFailed;
            /// <summary>
            /// Last value read from the device; the Text setter compares against it to decide the
            /// highlight.
            /// </summary>
            public double retrievedValue;

            private bool isHighlighted = false;

            public Field(string Querystring, string Commandstring, NumberType _type, bool readOnly)
            {
                query = Querystring;
                command = Commandstring;
                type = _type;
                isReadOnly = readOnly;
                writeFailed = false;
            }

            /// <summary>
            /// Picks the same key that AppendTableToString writes: the query for read-only rows,
            /// the command otherwise.
            /// </summary>
            public string FieldText => IsReadOnly ? query : command;

            public string Text
            {
                get => text;
                set
                {
                    text = value.ToString(CultureInfo.InvariantCulture);

                    double newValue;
                    try
                    {
                        double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out newValue);
                    }
                    catch
                    {
                        newValue = Double.NaN;
                    }

                    // The comparison is numeric: with retrievedValue 5, the text "5.0" is not
                    // highlighted, while "abc" parses to 0 and is highlighted.
                    IsHighlighted = retrievedValue != newValue;

                    OnPropertyChanged(new PropertyChangedEventArgs("Text"));
                }
            }
            public bool IsReadOnly
            {
                get => isReadOnly;
                set
                {
                    isReadOnly = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsReadOnly"));
                }
            }
            public bool IsHighlighted
            {
                get => isHighlighted;
                set
                {
                    isHighlighted = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsHighlighted"));
                }
            }
            /// <summary>
            /// Parses Text, with 0 if that fails, and sends seedPrefix + command + formatted value.
            /// For FloatingPoint with decPlaces 2, "3.14159" is sent as "3.14". For Integer the
            /// cast truncates, so "7.9" is sent as "7".
            /// </summary>
            public virtual void SaveToMachine()
            {
                double convertedDouble = 0.0;
                try
                {
                    double.TryParse(Text, NumberStyles.Any, CultureInfo.InvariantCulture, out convertedDouble);
                }
                catch
                {
                }

                switch (type)
                {
                    case NumberType.Integer:
                        (devicePort ?? port).SendCommand(seedPrefix + command + ((int)convertedDouble).ToString("D", CultureInfo.InvariantCulture));
                        break;
                    case NumberType.FloatingPoint:
                        (devicePort ?? port).SendCommand(seedPrefix + command + convertedDouble.ToString("F" + decPlaces.ToString("D"), CultureInfo.InvariantCulture));
                        break;
                }

                // Blocks the calling thread, the UI thread when called from the grid, before
                // reading back, so Text shows the device's value afterwards.
                Thread.Sleep(queryDelay);
                RetrieveFromMachine();
            }

            /// <summary>
            /// GetParam writes straight into the text field without raising a change. The Text
            /// assignment below then raises the notification and recomputes the highlight.
            /// Formatting can leave the row highlighted: with decPlaces 1, a reading of "2.46"
            /// shows "2.5", which differs from 2.46.
            /// </summary>
            public virtual void RetrieveFromMachine()
            {
                (devicePort ?? port).GetParam(seedPrefix + query, out text);
                double convertedDouble = 0.0;
                try
                {
                    double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out convertedDouble);
                }
                catch
                {
                }

                // Must be set before Text is assigned so the highlight compares against this
                // reading, not the previous one.
                retrievedValue = convertedDouble;

                switch (type)
                {
                    case NumberType.Integer:
                        Text = ((int)convertedDouble).ToString("D", CultureInfo.InvariantCulture);
                        break;
                    case NumberType.FloatingPoint:
                        Text = convertedDouble.ToString("F" + decPlaces.ToString("D"), CultureInfo.InvariantCulture);
                        break;
                }
            }
            // New INotifyPropertyChanged implementation
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }
        }
    }
}
