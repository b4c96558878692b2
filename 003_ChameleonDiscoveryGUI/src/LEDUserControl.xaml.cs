/*
 * A round indicator whose fill follows LEDColor: setting it stores the value and repaints the
 * ellipse at once, orange for Orange and dark grey otherwise.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// Interaction logic for LEDUserControl.xaml: a round indicator, grey when off.
    /// </summary>
    public partial class LEDUserControl : UserControl
    {
        public enum LEDUserControlColor
        {
            Off,
            Orange
        }

        /// <summary>
        /// Starts Off, but nothing repaints until LEDColor is first set, so the first fill comes
        /// from the markup.
        /// </summary>
        private LEDUserControlColor ledColor = LEDUserControlColor.Off;

        public LEDUserControl()
        {
            InitializeComponent();
        }

        public LEDUserControlColor LEDColor
        {
            get { return ledColor; }
            set
            {
                ledColor = value;
                LEDEllipse.Fill = (ledColor == LEDUserControlColor.Orange) ? Brushes.Orange : Brushes.DarkGray;
            }
        }
    }
}
