/*
 * Displays fault entries held in a string dictionary, with the window as its own binding source.
 * Callers edit FaultList and then call RefreshList; the clear button sends FCLEAR=1 over the
 * connection given at construction.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using CommsLibrary;

namespace AxonGUI
{
    /// <summary>
    /// Interaction logic for FaultsListForm.xaml
    /// </summary>
    public partial class FaultsListForm : Window, INotifyPropertyChanged
    {
        private GenericConnectionClass port;       
        public Dictionary<string, string> FaultList
        {
            get => faultList;
            set { faultList = value; OnPropertyChanged(new PropertyChangedEventArgs("FaultList")); }
        }
        private Dictionary<string, string> faultList = new Dictionary<string, string>();
       

        //Constructor
        public FaultsListForm(GenericConnectionClass pt)
        {
            InitializeComponent();
            port = pt;
            this.DataContext = this;
        }

        public void RefreshList()
        {
            // Edits to the existing dictionary raise no change notice, so the list view only shows
            // them after this refresh.
            FaultsListView.Items.Refresh();
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            port.SendCommand("FCLEAR=1");
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
