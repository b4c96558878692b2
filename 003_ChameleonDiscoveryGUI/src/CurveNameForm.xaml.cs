using System.Windows;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// Interaction logic for CurveNameForm.xaml: asks for a new curve name. The caller checks
    /// the name before sending it.
    /// </summary>
    public partial class CurveNameForm : Window
    {
        public string NewName = "";

        public CurveNameForm(bool touchscreen)
        {
            InitializeComponent();

            if (touchscreen)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osk.exe") { UseShellExecute = true });
            }

            textBox.Focus();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            NewName = textBox.Text;
            DialogResult = true;
            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
