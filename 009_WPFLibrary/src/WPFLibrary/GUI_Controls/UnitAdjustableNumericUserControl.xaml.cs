using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WPFLibrary.GUI_Controls
{
    /// <summary>
    /// Interaction logic for UnitAdjustableNumericUserControl.xaml
    /// 
    /// I made this custom user control to satisfy the requirements of a number nudger with the following behaviours:
    /// This control will expose dependency properties for NumericValue, UpperLimit and LowerLimit

    /// This text box is embedded in this control so that graphically we can have controls around this text box to do things like set
    /// a velocity unit, increment/decrement the number in the textbox
    /// 
    /// Width can be changed with the Width parameter - currently when set to 85 the precision is good through the cursor locations are not where you think they are by eye.
    /// Width with 70 is good, though the units graphic doesnt fit
    /// 
    /// 1. Ensuring only valid type of data gets entered (ints in the case of this control) - using the PreviewTextInput handler - e.Handled - imeediate response
    /// 2. Ensuring higher limit and lower limits get enforced
    /// 3. Allowing non overwriting of data and the ability to modify the text anywhere in textbox including the begining of string, which denotes the sign of the number
    /// 
    /// Issues during the development of this control and solutions implemented:
    /// 1. A return while in the textbox will not get triggered, since this is not the default button in the application window. The default button gets triggered instead,
    /// therefor when users click Yes in the message box, even though the value was correct the button sprung back a value. Therefore we need a special return handler for 
    /// this textbox. This is dealt with by using the PreviewTextInput where we capture the return key and check validity. IF the number input was correct we trigger the NumericValueChangedEvent.
    /// 2. Up and down arrows set the slider value - but also trigger the default button in the uppermost window - this is avoided by using tunneling and using the handled flag to avoid 
    /// the routing to the default button. Therefore set PreviewKeyUp, where there are PreviewXXX events which are triggered by the WPF windows handler BEFORE any events e.g. KeyUp.
    /// This allows you to set the handled = true flag
    /// </summary>
    public partial class UnitAdjustableNumericUserControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Need to store the caret index that the text box sets when the value changes because, the caret position
        /// was getting set to beginning of string due to events firing.
        /// </summary>
        private int oldCaretIndex = 0;

        /// <summary>
        /// This variable is used to determine whether the user has modified the carat, and hence when they click up or down whether we need to record the current
        /// caret as the old caret. When they click up/down i.e. outside the PreviewKeyUp thread we then set the variable back to false. If we allowed the program
        /// to continually set oldCaretIndex = theTextBox.CaretIndex there would be no point in saving the value of oldCaretIndex.
        /// </summary>
        private bool userHasModifiedCaret = false;

        #region Constructor
        /// <summary>
        /// Default Constructor loads the layout of the control
        /// </summary>
        public UnitAdjustableNumericUserControl()
        {
            // This wires the handlers named in the XAML and binds the text box to this control's
            // NumericValue.
            InitializeComponent();

            

        }
        #endregion

        #region Event Handlers

        #region PreviewTextInput
        /// <summary>
        /// This event handler is used instead of the regular textbox.textinput tunneling through the textbox.previewtextinput
        /// because there is no point in checking the text everytime a button is pressed
        /// 
        /// Textbox stuff: textbox.text is the whole textbox content, e.Text passed by the event is only the current text being typed in
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void textBoxNumberCheck_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Enter commits the whole text: it clamps the value and raises
            // NumericValueChangedEvent. Any other input is filtered one character at a time.
            int value;

            //if the character is enter/return then bundle this data and throw the message, because the default text box checker doesnt get cathced when the text box is not the default value handler
            //e.Text contains the current charachter being typed, theTextBox.Text contains the whole of the text inside the textbox
            if (e.Text == "\r")
            {

                //Check for integer overflow
                if (int.TryParse(theTextBox.Text, out value))
                {
                    

                    //Check against specified bounds and report to parent container
                    if (value <= UpperLimit)
                        NumericValue = value;
                    else
                        NumericValue = UpperLimit;

                    // This runs after the upper check and overrides it. Example: with limits
                    // 0..100, 150 becomes 100 and -5 becomes 0.
                    if (value < LowerLimit)
                        NumericValue = LowerLimit;

                    //Avoids a message with the value unchanged e.g. if you go >1000 and return it will say its in 999
                    System.Threading.Thread.Sleep(5);

                    //event wiring
                    if (NumericValueChangedEvent != null)
                        NumericValueChangedEvent(this, new EventArgs());

                }
                else //else the type was wrong
                {
                    // Only unparseable text marks the Enter as handled. On the success path Enter
                    // keeps routing after the event is raised.
                    e.Handled = true;
                }

            }
            else //else not return but S, increment by 1, increment by 100 etc butthe e.Text needs to be checked to see if its an int
            {
                // Each typed character is parsed alone, so only digits get through. A minus sign
                // is rejected here, and negative numbers reach the box only through the arrow keys
                // or the bound value. Pasted text does not pass through this handler.
                if (!int.TryParse(e.Text, out value))
                {
                    //The number cannot be parsed so do not print this char to the textbox
                    e.Handled = true;
                }
            }

        }
        #endregion

        #region textboxlostfocus
        /// <summary>
        /// This event handler is used if the value is >/< to the continues until it is valid each call
        /// </summary>
        private void theTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            int value;
            // Unparseable text is left in the box unchanged and no event is raised.
            if (!int.TryParse(theTextBox.Text, out value))
                return;

            //If the number is too high replace it with the max number and report to calling container
            if (value > UpperLimit)
            {
                // The event is raised only when the value was clamped. An in-range value raises
                // nothing here.
                NumericValue = UpperLimit;

                //This is give enough time to avoid sending the number back again as LowerValue... should this be removed it will send the numericValue back again seemingly without fail
                System.Threading.Thread.Sleep(5);

                //Check for an event wiring then raise event
                if (NumericValueChangedEvent != null)
                    NumericValueChangedEvent(this, new EventArgs());
            }

            //If the number is too low replace it with the minimum number and report to calling container
            if (value < LowerLimit)
            {
                // This is the lower counterpart of the check above.
                NumericValue = LowerLimit;

                //This is give enough time to avoid sending the number back again as LowerValue... should this be removed it will send the numericValue back again seemingly without fail
                System.Threading.Thread.Sleep(5);

                //Check for an event wiring then raise event
                if (NumericValueChangedEvent != null)
                    NumericValueChangedEvent(this, new EventArgs());
            }
        }
        #endregion

        #region PreviewKeyUp
        /// <summary>
        /// Preview key up is run immediatepy after the key is pressed, but before KeyUp events get raised IF the event will be marked as handled  (e.handled flag) it will not be raised.
        /// Whether or not the KeyDwon and KeyUp events will occur at all always reaise a preview xxx key event.
        /// 
        /// There will always be some awkward issue associated with using up/down keys in conjuntion with left right keys, but we have found away of dealing with this,
        /// but the up down effect on the caret is not recognised. For example you move cursor to first index when you press up and the number is postive - if the numbr is negatie every caret shifts to the left
        /// slightly, but still very minor, so I accepted this was a bug and not a feature.
        /// 
        /// This function consumes all KeyUp events including up/down so that the up and down arrows do not adjust the focus on the textbox
        /// 
        /// The int Math.pow doesnt work with -ve numbers so any function called on the math.pow needs to have the carets parity checked and slightly adjusted
        /// /// </summary>
        private void TextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Runs on key release. Up and Down step the digit left of the caret; Left and Right
            // only mark the caret as user-placed. Other keys change nothing here. Nothing happens
            // if the text doesn't parse as an int.
            int value;
            // Taken before NumericValue is set. The setter makes the binding
            // rewrite Text at once, so the caret code below compares this old length with the new
            // one to see if the digit count changed.
            int arraySizeOldValue = theTextBox.Text.Length;

            //Need to store the caret position in a variable as when the text box modified the caret index gets set to 0 and we outpt the case of the first index and number
            //is negative as well which upsets the caret position logic
            if (userHasModifiedCaret)
            {
                // Only a caret the user placed is trusted. After a rewrite of Text by the binding,
                // CaretIndex no longer shows where the user left it, so the saved index is kept
                // instead.
                oldCaretIndex = theTextBox.CaretIndex;
                userHasModifiedCaret = false;
            }

            //Only fire up and down keys at numericvalue change triggers (this means they are captured by the central event manager)
            if (Int32.TryParse(theTextBox.Text, out value))
            {

                // The step is 10^(Text.Length - CaretIndex), the place value of the digit left of
                // the caret. Example: "123" with caret 1 steps by 100 and with caret 3 steps by 1.
                // With caret 0 the value is not changed, but the bound check and the event below
                // still run.
                if (e.Key == Key.Up || e.Key == Key.Down)
                {

                    //1. Need to check if the number is negative to calculate the caret parity, as the minus sign takes up the first caret position
                    if (value < 0)
                    {
                        //When the value is ok
                        if (e.Key == Key.Up && theTextBox.CaretIndex != 0 && theTextBox.CaretIndex != 1)
                            value += (int)Math.Pow(10, theTextBox.Text.Length - theTextBox.CaretIndex);

                        //When the value is ok
                        if (e.Key == Key.Down && theTextBox.CaretIndex != 0 && theTextBox.CaretIndex != 1)
                            value -= (int)Math.Pow(10, theTextBox.Text.Length - theTextBox.CaretIndex);

                        //Keep the value within the lower bound, otherwise jump to the limit in the direction of the key
                        if (value >= LowerLimit && value > LowerLimit)
                            NumericValue = value;
                        else
                        {
                            // In the negative branch only the lower bound is checked. A result at
                            // or below LowerLimit becomes UpperLimit on Up and LowerLimit on Down.
                            // With caret 0 or 1 (before or just after the minus sign) the value is
                            // left as it is.
                            if (e.Key == Key.Up)
                                NumericValue = UpperLimit;
                            else
                                NumericValue = LowerLimit;
                        }
                    }
                    else //positive value - can also be zero
                    {

                        //When the value is ok
                        if (e.Key == Key.Up && theTextBox.CaretIndex != 0)
                            value += (int)Math.Pow(10, theTextBox.Text.Length - theTextBox.CaretIndex);

                        //When the value is ok
                        if (e.Key == Key.Down && theTextBox.CaretIndex != 0)
                            value -= (int)Math.Pow(10, theTextBox.Text.Length - theTextBox.CaretIndex);

                        //Keep the value within the bounds, otherwise jump to the limit in the direction of the key
                        if (value <= UpperLimit && value > LowerLimit)
                            NumericValue = value;
                        else
                        {
                            // A result equal to LowerLimit counts as out of range. Example: with
                            // LowerLimit 0, text "0" and caret 0, Up leaves the value at 0 and
                            // then jumps to UpperLimit.
                            if (e.Key == Key.Up)
                                NumericValue = UpperLimit;
                            else
                                NumericValue = LowerLimit;
                        }
                    }

                    //Avoids a message with the value box unchanged e.g. if you go >1000 and return it will say its in 999/>999 i.e. input rejected
                    System.Threading.Thread.Sleep(5);

                    //event wiring
                    if (NumericValueChangedEvent != null)
                        NumericValueChangedEvent(this, new EventArgs());

                    //Record whether the new value is zero or positive
                    bool zeroOrPostive; if (value < 0) zeroOrPostive = false; else zeroOrPostive = true;

                    //Need to account for the parity of the caret position and adjust it accordingly
                    if (e.Key == Key.Up)
                    {
                        // The sign comes from the computed value, before clamping. Example: "99"
                        // with caret 2, Up gives 100, the length grows from 2 to 3 and the caret
                        // moves to 3.
                        if (zeroOrPostive)
                        {
                            //If the number of digits grew the caret moves along with them
                            if (theTextBox.Text.Length == arraySizeOldValue)
                                theTextBox.CaretIndex = oldCaretIndex;
                            else
                                theTextBox.CaretIndex = oldCaretIndex + 1;
                        }
                        else //the number was negative
                        {
                            //If the number of digits shrank the caret moves back with them
                            if (theTextBox.Text.Length == arraySizeOldValue)
                                theTextBox.CaretIndex = oldCaretIndex;
                            else
                                theTextBox.CaretIndex = oldCaretIndex - 1;
                        }
                    }
                    else //It is down
                    {
                        // On Down with a zero or positive result the caret goes back to the saved
                        // index even if digits were lost. Example: "100" becomes "99".
                        if (zeroOrPostive)
                            theTextBox.CaretIndex = oldCaretIndex;
                        else
                        {
                            //If the number of digits grew the caret moves along with them
                            if (theTextBox.Text.Length == arraySizeOldValue)
                                theTextBox.CaretIndex = oldCaretIndex;
                            else
                                theTextBox.CaretIndex = oldCaretIndex + 1;
                        }

                    }

                    //Keep the caret from sitting directly behind the minus sign of a negative number
                    if (!zeroOrPostive)
                    {
                        // Caret 1 sits just after the minus sign, where an arrow key would not
                        // change the value. Moving it to 2 lets the next press step the first
                        // digit.
                        if (theTextBox.Text.Length != 1 && theTextBox.CaretIndex == 1)
                            theTextBox.CaretIndex = 2;
                    }

                    // Saved so that the next arrow press restores this spot unless the user moves
                    // the caret first.
                    oldCaretIndex = theTextBox.CaretIndex;
                }

                //Every time the user toggles via left or right keys i.e. cursor keys change the variable to allow the oldCaretIndex to be recorded as legitimate
                if (e.Key == Key.Left || e.Key == Key.Right)
                    userHasModifiedCaret = true;
            }

        }
        #endregion
        
        #region Text Box Preview Mouse Down
        private void theTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click can move the caret, so the next Up or Down reads CaretIndex afresh instead
            // of using the saved index.
            userHasModifiedCaret = true;
        }
        #endregion

        #endregion
        
        #region Properties

        #region Value
        /// <summary>
        /// Define the string for the eventhandling of XAml binding to this controls events
        /// </summary>
        public static readonly DependencyProperty Value = DependencyProperty.Register("NumericValue", typeof(Int32), typeof(UnitAdjustableNumericUserControl),
                                                          new PropertyMetadata(0, OnValuePropertyChanged));



        /// <summary>
        /// Define the delegate so that the event can be specified to return an object and arguments
        /// </summary>
        public delegate void NumericValueEventSignature(object sender, EventArgs args);

        /// <summary>
        /// Define an event to raise back to the caller notifying them for custom settings
        /// </summary>
        public event NumericValueEventSignature NumericValueChangedEvent;


        /// <summary>
        /// Property for the value underneath the graphics on display
        /// </summary>
        public int NumericValue
        {
            // The getter reads the field. The XAML binding (ElementName=uc) reads the
            // dependency property, which the setter keeps in step.
            get { return numericValue; }
            set
            {
                // This always raises PropertyChanged, even when the value is the same. The bound
                // text box is rewritten when the value changes, which resets the caret that the
                // arrow-key code restores.
                numericValue = value;
                SetCurrentValue(Value, value);
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("NumericValue"));
            }
        }
        /// <summary>
        /// This matches the registered default of 0.
        /// </summary>
        private int numericValue = 0;


        /// <summary>
        /// Propogate the value set by Xaml to the class level property
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UnitAdjustableNumericUserControl).NumericValue = (int)e.NewValue;
        }
        #endregion

        #region Upper
        /// <summary>
        /// Define the string for the eventhandling of XAml binding to this controls events
        /// </summary>
        public static readonly DependencyProperty Upper = DependencyProperty.Register("UpperLimit", typeof(Int32), typeof(UnitAdjustableNumericUserControl),
                                                          new PropertyMetadata(0, OnUpperPropertyChanged));


        /// <summary>
        /// The upper limit value below the graphics on display
        /// </summary>
        public int UpperLimit
        {
            get { return upperLimit; }
            set
            {
                // Setting a limit does not re-clamp the current NumericValue. Clamping happens
                // only on Enter, on lost focus and on arrow keys.
                upperLimit = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("UpperLimit"));
            }
        }
        /// <summary>
        /// The registered default is 0, but the change callback does not run for a default. So this
        /// 100 holds until UpperLimit is set through the dependency property or the setter.
        /// </summary>
        private int upperLimit = 100;


        /// <summary>
        /// Propogate the value set by Xaml to the class level property
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnUpperPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UnitAdjustableNumericUserControl).UpperLimit = (int)e.NewValue;
        }
        #endregion

        #region Lower
        /// <summary>
        /// Define the string for the eventhandling of XAml binding to this controls events
        /// </summary>
        public static readonly DependencyProperty Lower = DependencyProperty.Register("LowerLimit", typeof(Int32), typeof(UnitAdjustableNumericUserControl),
                                                          new PropertyMetadata(0, OnLowerPropertyChanged));



        /// <summary>
        /// The lower limit value below the graphics on display
        /// </summary>
        public int LowerLimit
        {
            get { return lowerLimit; }
            set
            {
                lowerLimit = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("LowerLimit"));
            }
        }
        /// <summary>
        /// This matches the registered default of 0, so an unset lower limit is 0.
        /// </summary>
        private int lowerLimit = 0;

        /// <summary>
        /// Propogate the value set by Xaml to the class level property
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnLowerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as UnitAdjustableNumericUserControl).LowerLimit = (int)e.NewValue;
        }
        #endregion

        #endregion

        #region Interface changes

        /// <summary>
        /// Event handler for when values change
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Propogate values up to the event handler
        /// </summary>
        /// <param name="propertyChanged"></param>
        protected void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // With no subscribers nothing is raised.
            if(PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        #endregion

    }
}
