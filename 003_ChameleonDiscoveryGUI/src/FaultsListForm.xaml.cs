/*
 * A window that shows a fault dictionary bound to its own FaultList property and asks the device
 * to clear faults through the port it is given. Callers that edit the dictionary in place must
 * call RefreshList, because a Dictionary raises no change events of its own.
 */
namespace ChameleonDiscoveryGUI
{
    using CommsLibrary;

    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows;

    /// <summary>
    /// Interaction logic for FaultsListForm.xaml
    /// </summary>
    public partial class FaultsListForm : Window, INotifyPropertyChanged
    {
        public Dictionary<string, string> FaultList
        {
            get
            {
                return faultList;
            }
            set
            {
                // Replacing the whole dictionary raises PropertyChanged, so bindings switch to the
                // new instance; adding or removing entries in the current one does not.
                faultList = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FaultList"));
            }
        }

        Dictionary<string, string> faultList = new Dictionary<string, string>();

        ChameleonPort port;

        public FaultsListForm(ChameleonPort pt)
        {
            InitializeComponent();
            port = pt;
            // The window is its own DataContext, so XAML bindings to FaultList resolve against
            // this instance.
            DataContext = this;
        }

        public void RefreshList()
        {
            // Makes the list view re-read its items after in-place edits to FaultList.
            FaultsListView.Items.Refresh();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Only sends the command; the list is not cleared or refreshed here.
            port.SendCommand("FC");
        }

        #region property changed event implementation
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
