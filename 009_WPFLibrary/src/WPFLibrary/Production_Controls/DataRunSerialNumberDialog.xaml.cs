using System.Windows;

namespace WPFLibrary.Production_Controls
{
    /// <summary>
    /// Asks, before a DataRun, for the serial numbers of the MRU, PSU and chiller, written into the
    /// run's footer, and for a manual IR power reading, whose field is enabled only when no IR power
    /// meter is read during the run (IRPowerMeterEnabled).
    /// </summary>
    public partial class DataRunSerialNumberDialog : Window
    {
        public DataRunSerialNumberDialog()
        {
            InitializeComponent();
        }

        /// <summary>Enables the manual IR power reading field.</summary>
        public bool IRPowerMeterEnabled
        {
            get { return IRPowerReadingTextBox.IsEnabled; }
            set { IRPowerReadingTextBox.IsEnabled = value; }
        }

        public string MRUSerialNumber => MRUSerialNumberTextBox.Text;

        public string PSUSerialNumber => PSUSerialNumberTextBox.Text;

        public string ChillerSerialNumber => ChillerSerialNumberTextBox.Text;

        public string IRPowerReading => IRPowerReadingTextBox.Text;

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
