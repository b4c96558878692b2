/*
 * Hosts a generic command control in its own window and exposes it through InternalControl so the
 * opener can connect and configure it.
 */
using System.Windows;

namespace AxonGUI
{
    /// <summary>
    /// Interaction logic for CommandWindow.xaml
    /// </summary>
    public partial class CommandWindow : Window
    {
        public CommandWindow()
        {
            InitializeComponent();
        }

        public WPFLibrary.GenericCommandControl InternalControl { get => CommandControl; set => CommandControl = value; }
    }
}
