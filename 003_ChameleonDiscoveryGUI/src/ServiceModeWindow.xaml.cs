/*
 * Runs a dialog that puts a ChameleonPort into service access. It reads ?ACCESS when opened and
 * collects a password whose real characters stay in hiddenPassword, while only asterisks are bound
 * to the UI through Password. On OK or Enter it sends ACCESS=SERVICE followed by the password,
 * then reads ?ACCESS again. A status of FACTORY or SERVICE sets ServiceModeGranted, which moves
 * focus to the EPROM tool button; any other status sets BadPassword. The window is its own
 * DataContext and reports changes through INotifyPropertyChanged, and PasswordEntryEvent fires
 * with true on each send and with false when Cancel or the EPROM button closes the window.
 */
using System;
using System.Windows;
using CommsLibrary;
using System.Threading;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ChameleonDiscoveryGUI
{
    public partial class ServiceModeWindow : Window, INotifyPropertyChanged
    {
        private ChameleonPort port;
        /// <summary>
        /// Real typed password; it is sent to the device and cleared after each attempt.
        /// </summary>
        private string hiddenPassword = string.Empty;
        /// <summary>
        /// Backing value of Password, holding only asterisks, one per typed character.
        /// </summary>
        private string password = string.Empty;
        private bool badPassword = false;
        /// <summary>
        /// Set when the window is closed with the EPROM tool button, and still readable through
        /// EPROMToolClick after Close.
        /// </summary>
        private bool ePROMToolClick = false;
        private bool serviceModeGranted = false;
        
        public ServiceModeWindow(ChameleonPort pt)
        {
            this.InitializeComponent();
            // Because the window is its own binding source, Password, BadPassword and
            // ServiceModeGranted update the XAML through PropertyChanged.
            this.DataContext = this;
            this.port = pt;
            string status;
            // Checking ?ACCESS on open means a device already in FACTORY or SERVICE access starts
            // as granted; the comparison ignores case.
            port.GetParam("?ACCESS", out status);
            if ((status.ToUpper() == "FACTORY") || (status.ToUpper() == "SERVICE"))
            {
                // The setter moves focus to named controls, so it can only run after
                // InitializeComponent has created them.
                this.ServiceModeGranted = true;
            }
            else
            {
                this.ServiceModeGranted = false;
            }
        }

        private void EPROMToolButton_Click(object sender, RoutedEventArgs e)
        {
            this.EPROMToolClick = true;
            if (PasswordEntryEvent != null)
            {
                PasswordEntryEvent(this, new PasswordEntryEventArgs(false));
            }
            this.Close();
        }

        #region Public Properties and Fields

        public event PasswordEntryEventSignature PasswordEntryEvent;
        public event PropertyChangedEventHandler PropertyChanged;

        public string Password
        {
            get { return this.password; }

            set
            {
                // Whatever is assigned, only a run of asterisks of the same length is stored; "**"
                // += "c" gives "***", so the getter never returns real text.
                this.password = string.Empty;
                for (int count = 0; count < value.Length; count++)
                {
                    this.password += "*";
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs("Password"));
            }
        }

        public bool BadPassword 
        {
            get { return this.badPassword; }
            set
            {
                this.badPassword = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("BadPassword"));
            }
        }

        public bool EPROMToolClick
        {
            set { this.ePROMToolClick = value; }
            get { return this.ePROMToolClick; }
        }
        public bool ServiceModeGranted
        {
            set 
            {
                this.serviceModeGranted = value;
                // Focus goes to the EPROM button when access is granted, and back to the password
                // box otherwise.
                if (this.serviceModeGranted)
                {
                    EPROMToolButton.Focus();
                }
                else
                {
                    this.textBox.Focus();
                }
                this.OnPropertyChanged(new PropertyChangedEventArgs("ServiceModeGranted")); 
            }
            get { return this.serviceModeGranted; }
        }

        #endregion

        #region Protected Methods

        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion

        #region Private Methods

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            SendPassword();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (null != PasswordEntryEvent)
            {
                PasswordEntryEvent(this, new PasswordEntryEventArgs(false));
            }
            this.Close();
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Any key press clears the bad-password indication.
            this.BadPassword = false;
            switch (e.Key)
            {
                case Key.Back:
                    // Backspace trims the real password and rebuilds the mask from it; marking the
                    // key handled stops the TextBox from deleting a character on its own.
                    if (hiddenPassword.Length > 0)
                    {
                        this.hiddenPassword = this.hiddenPassword.Remove(this.hiddenPassword.Length - 1);
                    }
                    this.Password = this.hiddenPassword;
                    this.textBox.CaretIndex = this.password.Length;
                    e.Handled = true;
                    break;
            }
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Enter is not marked handled here; it submits the password.
            if (e.Text == "\r")
            {
                SendPassword();
            }
            else
            {
                // The getter returns asterisks, so this grows the mask by one; marking the input
                // handled keeps the real character out of the TextBox, and the caret is placed
                // after the mask.
                this.Password += e.Text;
                this.hiddenPassword += e.Text;
                this.textBox.CaretIndex = this.password.Length;
                e.Handled = true;
            }
        }

        private void SendPassword()
        {        
            if (null != PasswordEntryEvent)
            {
                // Raised with true before each attempt is sent.
                PasswordEntryEvent(this, new PasswordEntryEventArgs(true));
            }
            port.SendCommand("ACCESS=SERVICE");
            // The password goes out as its own line straight after the ACCESS command.
            port.SendCommand(hiddenPassword);
            
            // Check service mode status
            System.Threading.Thread.Sleep(100);
            // After a 100 ms pause, ?ACCESS is read back; FACTORY or SERVICE in any case counts as
            // granted.
            string status;
            port.GetParam("?ACCESS", out status);
            if ((status.ToUpper() == "FACTORY") || (status.ToUpper() == "SERVICE"))
            {
                this.ServiceModeGranted = true;
            }
            else
            {
                // After a failure, BadPassword stays set until the next key press, and focus
                // returns to the password box.
                this.BadPassword = true;
                this.ServiceModeGranted = false;
            }
            // Both the mask and the real password are cleared after every attempt, whether it
            // succeeded or not.
            this.Password = this.hiddenPassword = string.Empty;
        }

        #endregion

        /// <summary>
        /// A separate type from CommandWindow's nested class of the same name, so the two events'
        /// argument types are not interchangeable.
        /// </summary>
        public class PasswordEntryEventArgs : EventArgs
        {
            public bool PasswordEntryStart;
            public PasswordEntryEventArgs(bool PasswordEntryState)
            {
                this.PasswordEntryStart = PasswordEntryState;
            }
        }
        public delegate void PasswordEntryEventSignature(object sender, PasswordEntryEventArgs args);
    }
}
