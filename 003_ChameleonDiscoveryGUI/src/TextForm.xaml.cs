/*
 * Shows a modal prompt that collects free text, an integer or a double. The caller constructs it,
 * sets the public fields to pick the mode and initial value, then shows it; after rendering, those
 * values are copied into the text box. OK validates the entry, stores it in the fields and closes
 * with a true result, while an invalid entry keeps the window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// Interaction logic for TextForm.xaml
    /// </summary>
    public partial class TextForm : Window
    {
        public int number;
        public double floatNumber;
        public string editText = "";

        /// <summary>
        /// requireNumber is checked first, so when both flags are set only integer parsing applies.
        /// </summary>
        public bool requireNumber;
        public bool requireFloat;

        public TextForm(bool touchscreen)
        {
            InitializeComponent();
            
            textBox.Text = editText;

            if (touchscreen)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osk.exe") { UseShellExecute = true });
            }

            textBox.Focus();            
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            editText = textBox.Text;

            if (requireNumber)
            {
                // On failure TryParse sets number to 0, so a rejected entry overwrites the
                // previous value.
                if (int.TryParse(textBox.Text, out number))
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    System.Windows.MessageBox.Show(this, "Please enter a valid number");
                }
            }
            else if (requireFloat)
            {
                // Parsing uses the current culture, so whether "1,5" is accepted depends on
                // locale.
                if (double.TryParse(textBox.Text, out floatNumber))
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    System.Windows.MessageBox.Show(this, "Please enter a valid number");
                }
            }
            else
            {
                // Only an empty string is rejected; whitespace such as " " passes.
                if (textBox.Text != "")
                {
                    DialogResult = true;
                    Close();
                }
                else
                {
                    System.Windows.MessageBox.Show(this, "Please enter some text");
                }
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void TextForm_ContentRendered(object sender, EventArgs e)
        {
            // Runs after the caller has set the fields, so number = 5 with requireNumber shows "5"
            // regardless of editText.
            if (requireNumber)
            {
                textBox.Text = number.ToString();
            }
            else if (requireFloat)
            {
                textBox.Text = floatNumber.ToString();
            }
            else
            {
                textBox.Text = editText;
            }
        }
    }
}
