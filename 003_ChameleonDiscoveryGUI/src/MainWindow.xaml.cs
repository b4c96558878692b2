using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommsLibrary;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: holds the one laser port, connects it, and opens
    /// each window on it while the laser is connected.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private ChameleonPort port = new ChameleonPort();
        private bool connected = false;
        private string windowTitle = "Chameleon Discovery GUI";
        /// <summary>
        /// True when the machine has a touch device; chooses the touch GDD window and is passed to
        /// the windows that take a touchscreen flag.
        /// </summary>
        private bool touchScreen;

        private WPFLibrary.ConnectionFormUSBAware connectDlg;
        private Window gddDlg;
        private ScriptForm scriptDlg;
        private CommandWindow commandDlg;
        private FaultsListForm faultDlg;

        public delegate void NewConnectionSignature();

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            touchScreen = Tablet.TabletDevices.Cast<TabletDevice>().Any(d => d.Type == TabletDeviceType.Touch);
            port.ConnectionEvent += ConnectionEventHandler;
            NewConnection();
        }

        public bool Connected
        {
            get { return connected; }
            set { connected = value; OnPropertyChanged(new PropertyChangedEventArgs("Connected")); }
        }

        public string WindowTitle
        {
            get { return windowTitle; }
            set { windowTitle = value; OnPropertyChanged(new PropertyChangedEventArgs("WindowTitle")); }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            port.Close();

            if (gddDlg != null)
                gddDlg.Close();
            if (scriptDlg != null)
                scriptDlg.Close();
            if (commandDlg != null)
                commandDlg.Close();
            if (faultDlg != null)
                faultDlg.Close();
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens this same port; it closes itself when the port reports connected.
            connectDlg = new WPFLibrary.ConnectionFormUSBAware
            {
                Connection = port
            };
            port.ConnectionEvent += connectDlg.Connection_Event;
            connectDlg.ShowDialog();
            NewConnection();
        }

        private void ConnectionEventHandler(object sender, ChameleonPort.ConnectionEventArgs args)
        {
            NewConnection();
        }

        /// <summary>
        /// Shows the port's state in the title and the window buttons; the connection event may be
        /// raised off the UI thread, so this marshals itself onto it.
        /// </summary>
        private void NewConnection()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                NewConnectionSignature d = NewConnection;
                this.Dispatcher.BeginInvoke(d);
            }
            else
            {
                Connected = port.Connected;
                WindowTitle = "Chameleon Discovery GUI - " + (Connected ? "Connected" : "No Connection");
            }
        }

        private void GDDButton_Click(object sender, RoutedEventArgs e)
        {
            if (gddDlg == null || !gddDlg.IsVisible)
            {
                if (touchScreen)
                    gddDlg = new GDDTouchWindow(port);
                else
                    gddDlg = new GDDWindow(port);
                gddDlg.Show();
            }
            gddDlg.Focus();
        }

        private void ScriptsButton_Click(object sender, RoutedEventArgs e)
        {
            if (scriptDlg == null || !scriptDlg.IsVisible)
            {
                scriptDlg = new ScriptForm(port, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), touchScreen);
                scriptDlg.Show();
            }
            scriptDlg.Focus();
        }

        private void CommandButton_Click(object sender, RoutedEventArgs e)
        {
            if (commandDlg == null || !commandDlg.IsVisible)
            {
                commandDlg = new CommandWindow(port, touchScreen);
                commandDlg.Show();
            }
            commandDlg.Focus();
        }

        private void FaultsButton_Click(object sender, RoutedEventArgs e)
        {
            if (faultDlg == null || !faultDlg.IsVisible)
            {
                faultDlg = new FaultsListForm(port);
                faultDlg.Show();
            }
            // Faults are read again on every click, including when the window is already open.
            string faults;
            port.GetParam("?FINFO", out faults);
            PopulateFaults(faults);
            faultDlg.Focus();
        }

        private void ServiceModeButton_Click(object sender, RoutedEventArgs e)
        {
            ServiceModeWindow serviceDlg = new ServiceModeWindow(port);
            serviceDlg.Owner = this;
            serviceDlg.ShowDialog();
        }

        /// <summary>
        /// Parse the fault information returned by the laser into the faults window.
        /// Each line holds tab separated fields; lines whose first field is a numeric fault code
        /// are added with that code and the fourth field as the description.
        /// </summary>
        /// <param name="faultString">Fault information, one fault per line, fields separated by tabs.</param>
        private void PopulateFaults(string faultString)
        {
            string[] lines = faultString.Split(new[] { '\r', '\n' });
            faultDlg.FaultList.Clear();
            foreach (string line in lines)
            {
                string[] values = line.Split(new[] { '\t' });
                if (values.Length != 0)
                {
                    int code = 0;
                    if (int.TryParse(values[0], out code))
                        faultDlg.FaultList.Add(values[0], values[3]);
                }
            }
            faultDlg.RefreshList();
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
}
