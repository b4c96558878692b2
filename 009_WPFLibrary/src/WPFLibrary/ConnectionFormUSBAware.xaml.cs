using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using CommsLibrary;

namespace WPFLibrary
{
    /// <summary>
    /// The connect dialog: lists the serial ports (a laser's USB port shows as one), keeps the list
    /// current as USB devices come and go, and opens Connection on the chosen port. The caller hooks
    /// Connection_Event to the connection's ConnectionEvent; the dialog closes itself once the link
    /// is up.
    /// </summary>
    public partial class ConnectionFormUSBAware : Window
    {
        /// <summary>Sent to every top-level window when a device, e.g. a USB serial port, arrives or leaves.</summary>
        private const int WM_DEVICECHANGE = 0x0219;

        public ConnectionFormUSBAware()
        {
            InitializeComponent();
            RefreshPorts();
        }

        /// <summary>
        /// The link the dialog opens; the caller's own object, so the link it opens is the caller's.
        /// </summary>
        public GenericConnectionClass Connection { get; set; }

        /// <summary>
        /// Handler for the connection's ConnectionEvent: closes the dialog once the link is up. The
        /// event may come from another thread, so the close is done on the dialog's own.
        /// </summary>
        public void Connection_Event(object sender, GenericConnectionClass.ConnectionEventArgs e)
        {
            if (!e.State)
                return;
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => Connection_Event(sender, e)));
                return;
            }
            if (IsLoaded)
            {
                DialogResult = true;
            }
        }

        /// <summary>
        /// Re-reads the port names, keeping the chosen port chosen while it is still there.
        /// </summary>
        private void RefreshPorts()
        {
            string selected = PortListBox.SelectedItem as string;
            string[] ports = SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray();

            PortListBox.ItemsSource = ports;
            if (selected != null && ports.Contains(selected))
                PortListBox.SelectedItem = selected;
            else if (ports.Length > 0)
                PortListBox.SelectedIndex = ports.Length - 1;

            ConnectButton.IsEnabled = ports.Length > 0;
            StatusText.Text = ports.Length > 0 ? string.Empty : "No serial port found. Plug in the laser's USB cable.";
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
                RefreshPorts();
            return IntPtr.Zero;
        }

        protected override void OnClosed(EventArgs e)
        {
            if (Connection != null)
                Connection.ConnectionEvent -= Connection_Event;
            base.OnClosed(e);
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            string port = PortListBox.SelectedItem as string;
            if (port == null || Connection == null)
                return;

            Cursor = Cursors.Wait;
            StatusText.Text = "Connecting to " + port + "...";

            // An earlier link is closed first, so its listeners hear it go down.
            if (Connection.IsOpen)
                Connection.Close();
            Connection.PortName = port;
            Connection.Open();

            Cursor = null;
            // On success ConnectionEvent(true) has closed the dialog already.
            if (!Connection.Connected)
                StatusText.Text = "No laser answered on " + port + ".";
        }

        private void PortListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ConnectButton_Click(sender, e);
        }
    }
}
