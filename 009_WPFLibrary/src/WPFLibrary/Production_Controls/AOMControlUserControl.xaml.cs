/*
 * Drives a WPF panel for two acousto-optic modulators, a tunable one (the Interpolate object) and
 * a fixed one (the FixedInterpolate object), which can each be controlled by the laser or over
 * USB. Edits in the numeric text boxes send laser commands and rerun the matching interpolator.
 * Property setters keep the flags and raise PropertyChanged for the computed properties the XAML
 * binds to. A thread-pool loop started in the constructor polls the laser once a second for
 * wavelength and, on NGX units, for the external-mode flags. It shares the pause and edit flags
 * with the UI handlers, and laser, Interpolate and FixedInterpolate must be assigned before the
 * handlers and setters that dereference them run.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Threading;
using System.Globalization;
using System.ComponentModel;
using CommsLibrary;
using WPFLibrary;
using WPFLibrary.GUI_Controls;
using WPFLibrary.Interpolation;

namespace WPFLibrary.Production_Controls
{
    /// <summary>
    /// Interaction logic for AOMControlUserControl.xaml
    /// </summary>
    public partial class AOMControlUserControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// True while the wavelength box has focus; the poll loop then leaves Wavelength alone, so
        /// a reading from the laser cannot overwrite what the user is typing.
        /// </summary>
        bool LaserWaveLengthEdit = false;
        /// <summary>
        /// Used for every command and query sent to the laser; the poll loop waits until it is
        /// non-null and Connected, but the handlers and setters call it directly.
        /// </summary>
        public GenericConnectionClass laser;

        /// <summary>
        /// Loop condition of MonitorWavelengthThread; clearing it ends the loop after at most one
        /// more one-second sleep.
        /// </summary>
        public bool monitorWavelengthThreadRunning = true;
        /// <summary>
        /// While true the poll loop skips its queries; the wavelength handler raises it only for
        /// the duration of its VW command.
        /// </summary>
        public bool monitorWavelengthThreadPause = false;

        private Interpolation2DFunction interpolate;
        public Interpolation2DFunction Interpolate
        {
            get => interpolate;
            set => interpolate = value;
        }
        /// <summary>
        /// Starts at 680 and is replaced by the text box or by a non-zero ?VW reading from the poll
        /// loop.
        /// </summary>
        int wavelength = 680;

        // variable AOM
        bool aomFixedDataValid = false;
        /// <summary>
        /// Decides whether transmission edits are forwarded to the laser as AOMTT/AOMFT commands,
        /// and sets the row height given by AOMControlHeightForNGX.
        /// </summary>
        bool isNGXChameleon = false;

        bool variableAOMFitted = false;
        bool variableAOMUSBFound = false;
        bool variableAOMUSBControl = false;
        bool variableAOMDataValid = false;
        bool variableAOMCalibrationInProgress = false;

        // fixed AOM
        private Interpolation1DFunction fixedInterpolate;
        public Interpolation1DFunction FixedInterpolate
        {
            get => fixedInterpolate;
            set => fixedInterpolate = value;
        }
        bool fixedAOMFitted = false;
        bool fixedAOMUSBFound = false;
        bool fixedAOMUSBControl = false;
        bool fixedCalibrationInProgress = false;

        /// <summary>
        /// Bindable form of the stall flag; its callback copies each new value into the CLR
        /// property, which stores it in stallAOMComms and raises PropertyChanged, and the CLR
        /// getter reads that field rather than GetValue.
        /// </summary>
        public static readonly DependencyProperty StallAOMCommsProperty =
            DependencyProperty.Register("StallAOMComms", typeof(bool), typeof(AOMControlUserControl), new PropertyMetadata(false, StallAOMCommsOnPropertyChanged));

        bool stallAOMComms = false;

        /// <summary>
        /// DataContext is set to the control itself so the XAML bindings resolve against these
        /// properties; the poll loop starts at once and idles until a connected laser is assigned.
        /// </summary>
        public AOMControlUserControl()
        {
            InitializeComponent();

            this.DataContext = this;

            ThreadPool.QueueUserWorkItem(MonitorWavelengthThread);

        }

        /// <summary>
        /// Shared handler for the three numeric text boxes, chosen by sender identity; for example
        /// a wavelength entry of 700 sends "VW=700".
        /// </summary>
        private void textBoxNumber_NumericValueChanged(object sender, EventArgs e)
        {
            string command;

            if (sender == WavelengthTextBox)
            {
                Wavelength = WavelengthTextBox.NumericValue;
                monitorWavelengthThreadPause = true;

                command = "VW=" + WavelengthTextBox.NumericValue.ToString();
                laser.SendCommand(command);

                monitorWavelengthThreadPause = false;
            }

            // Transmission entry: for example 50 sends "AOMTT=50" only on an NGX with laser-side
            // control, but interpolation is rerun in every case and reads the box value itself.
            if (sender == TransmissionTextBox)
            {
                // if a NGX and the AOM is external, send out command
                if (IsNGXChameleon && !VariableAOMUSBControl)
                {
                    command = "AOMTT=" + TransmissionTextBox.NumericValue.ToString();
                    laser.SendCommand(command);

                }

                InterpolateCurrentValues();
            }

            // Same pattern for the fixed AOM, using AOMFT and the fixed interpolator.
            if (sender == FixedTransmissionTextBox)
            {
                // if a NGX and the AOM is external, send out command
                if (IsNGXChameleon && !FixedAOMUSBControl)
                {
                    command = "AOMFT=" + FixedTransmissionTextBox.NumericValue.ToString();
                    laser.SendCommand(command);

                }

                FixedInterpolateCurrentValues();
            }
        }

        private void WaveLengthTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            LaserWaveLengthEdit = false;
        }

        private void WaveLengthTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            LaserWaveLengthEdit = true;
        }

        /// <summary>
        /// PreviewMouseDown runs before the click toggles IsChecked, so the command carries the
        /// state the box is about to take: unchecked now sends AOMTUSBCTRL=1.
        /// </summary>
        private void TunableAOMUSBCheckbox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == false)
            {
                laser.SendCommand("AOMTUSBCTRL=1");

            }
            else
            {
                laser.SendCommand("AOMTUSBCTRL=0");

            }

        }

        /// <summary>
        /// Same as the tunable checkbox, using AOMFUSBCTRL.
        /// </summary>
        private void FixedAOMUSBCheckbox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == false)
            {
                laser.SendCommand("AOMFUSBCTRL=1");

            }
            else
            {
                laser.SendCommand("AOMFUSBCTRL=0");

            }
        }

        // properties
        public int Wavelength
        {
            get => wavelength;

            set
            {
                wavelength = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Wavelength"));
            }
        }

        /// <summary>
        /// Raises FixedAOMControlAvailable rather than its own name, because that computed property
        /// reads this value.
        /// </summary>
        public bool AOMFixedDataValid
        {
            get => aomFixedDataValid;

            set
            {
                aomFixedDataValid = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMControlAvailable"));
            }
        }

        public bool IsNGXChameleon
        {
            get => isNGXChameleon;

            set
            {
                isNGXChameleon = value;
                OnPropertyChanged(new PropertyChangedEventArgs("AOMControlHeightForNGX"));

            }
        }

        /// <summary>
        /// Gives 30 for NGX units and 0 otherwise, which collapses the bound row on other units.
        /// </summary>
        public GridLength AOMControlHeightForNGX
        {
            get
            {
                if (isNGXChameleon)
                    return new GridLength(30);
                else
                    return new GridLength(0);

            }
        }

        /// <summary>
        /// On units other than NGX, becoming fitted reruns interpolation with the current
        /// wavelength and transmission.
        /// </summary>
        public bool VariableAOMFitted
        {
            get => variableAOMFitted;

            set
            {
                variableAOMFitted = value;
                if(!isNGXChameleon)
                {
                    if (value)
                    {
                        InterpolateCurrentValues();
                    }
                }

                OnPropertyChanged(new PropertyChangedEventArgs("VariableAOMControlAvailable"));
            }
        }

        /// <summary>
        /// Finding the USB device switches the output on through TunableAOMEnabled, which sends O1
        /// when the interpolator has an aom connection; interpolation is rerun whether the value is
        /// true or false.
        /// </summary>
        public bool VariableAOMUSBFound
        {
            get => variableAOMUSBFound;

            set
            {
                variableAOMUSBFound = value;
                if (value)
                    TunableAOMEnabled = true;
                InterpolateCurrentValues();
                OnPropertyChanged(new PropertyChangedEventArgs("VariableAOMControlAvailable"));

            }
        }

        /// <summary>
        /// The interpolator is told the AOM is internal to the laser exactly when USB control is
        /// off.
        /// </summary>
        public bool VariableAOMUSBControl
        {
            get => variableAOMUSBControl;

            set
            {
                variableAOMUSBControl = value;
                if (Interpolate != null)
                   Interpolate.AOMInternalToLaser = !value;

                // On handing control back to the laser, the laser's ?AOMTT value is read into the
                // interpolator, when there is one, so both agree. The float is truncated, e.g. 45.7
                // becomes 45.
                if (!value && Interpolate != null)
                {
                    float localTransmission;
                    laser.GetParam("?AOMTT", out localTransmission);
                    if (Interpolate.Transmission != localTransmission)
                        Interpolate.Transmission = (int)localTransmission;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("VariableAOMUSBControl"));
                OnPropertyChanged(new PropertyChangedEventArgs("VariableAOMControlAvailable"));
            }
        }

        public bool VariableAOMDataValid
        {
            get => variableAOMDataValid;

            set
            {
                variableAOMDataValid = value;
                OnPropertyChanged(new PropertyChangedEventArgs("VariableAOMControlAvailable"));
            }
        }

        public bool VariableAOMCalibrationInProgress
        {
            get => variableAOMCalibrationInProgress;

            set
            {
                variableAOMCalibrationInProgress = value;
                OnPropertyChanged(new PropertyChangedEventArgs("VariableAOMControlAvailable"));
            }
        }

        /// <summary>
        /// Not fitted gives false; fitted and laser-controlled gives true; fitted and
        /// USB-controlled gives true only when the USB device is found, the data is valid and no
        /// calibration is running, so a calibration in progress turns it false.
        /// </summary>
        public bool VariableAOMControlAvailable
        {
            get
            {
                if (VariableAOMFitted)
                {
                    if (VariableAOMUSBControl)
                    {
                        if (VariableAOMUSBFound && VariableAOMDataValid && !VariableAOMCalibrationInProgress)
                            return true;
                        else
                            return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                    return false;

            }
        }

        /// <summary>
        /// Mirrors VariableAOMFitted for the fixed interpolator.
        /// </summary>
        public bool FixedAOMFitted
        {
            get => fixedAOMFitted;

            set
            {
                fixedAOMFitted = value;
                if (!isNGXChameleon)
                {
                    if (value)
                    {
                        FixedInterpolateCurrentValues();
                    }
                }

                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMControlAvailable"));
            }

        }

        /// <summary>
        /// Mirrors VariableAOMUSBFound: finding the device sets FixedAOMEnabled, and fixed
        /// interpolation is rerun for either value.
        /// </summary>
        public bool FixedAOMUSBFound
        {

            get => fixedAOMUSBFound;

            set
            {
                fixedAOMUSBFound = value;
                if (value)
                    FixedAOMEnabled = true;
                FixedInterpolateCurrentValues();
                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMControlAvailable"));
            }


        }

        /// <summary>
        /// Mirrors VariableAOMUSBControl, except that ?AOMFT is read straight into an int, so no
        /// truncation step is needed.
        /// </summary>
        public bool FixedAOMUSBControl
        {
            get => fixedAOMUSBControl;
            set
            {
                fixedAOMUSBControl = value;
                if (FixedInterpolate != null)
                    FixedInterpolate.AOMInternalToLaser = !value;

                if (!value && FixedInterpolate != null)
                {
                    int localTransmission;
                    laser.GetParam("?AOMFT", out localTransmission);
                    if (FixedInterpolate.Transmission != localTransmission)
                        FixedInterpolate.Transmission = localTransmission;
                }

                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMUSBControl"));
                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMControlAvailable"));
            }
        }

        public bool FixedCalibrationInProgress
        {
            get => fixedCalibrationInProgress;

            set
            {
                fixedCalibrationInProgress = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMControlAvailable"));
            }

        }

        /// <summary>
        /// Not fitted gives false; laser-controlled gives true; USB-controlled gives true only when
        /// the USB device is found and AOMFixedDataValid is set.
        /// </summary>
        public bool FixedAOMControlAvailable
        {
            get
            {
                if (FixedAOMFitted)
                {
                    if (FixedAOMUSBControl)
                    {
                        if (FixedAOMUSBFound && AOMFixedDataValid)
                            return true;
                        else
                            return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                    return false;

            }

        }

        /// <summary>
        /// While true, InterpolateCurrentValues does nothing; fixed interpolation is not affected
        /// by this flag.
        /// </summary>
        public bool StallAOMComms
        {
            get => stallAOMComms;
            set
            {
                stallAOMComms = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StallAOMComms"));
            }
        }

        bool tunableAOMEnabled = false;
        /// <summary>
        /// Sends O1 or O0 over the interpolator's aom connection when one exists; interpolate
        /// itself must already be assigned.
        /// </summary>
        public bool TunableAOMEnabled
        {
            get => tunableAOMEnabled;
            set
            {
                tunableAOMEnabled = value;

                if (interpolate.aom != null)
                    interpolate.aom.SendCommand((value) ? "O1" : "O0");
                
                OnPropertyChanged(new PropertyChangedEventArgs("TunableAOMEnabled"));
            }
        }

        bool tunableAOMMode = false;
        /// <summary>
        /// The USB path sends I0 for true and I1 for false, while the laser path sends
        /// AOMTEXTMODE=1 for true; the poll loop writes the field directly so that readings are not
        /// sent back.
        /// </summary>
        public bool TunableAOMMode
        {
            get => tunableAOMMode;
            set
            {
                tunableAOMMode = value;

                if (VariableAOMUSBControl)
                    interpolate.aom.SendCommand((value) ? "I0" : "I1");
                else
                    laser.SendCommand("AOMTEXTMODE=" + ((value) ? "1" : "0"));

                OnPropertyChanged(new PropertyChangedEventArgs("TunableAOMMode"));
            }
        }

        /// <summary>
        /// Mirrors TunableAOMEnabled using the fixed interpolator's aom connection.
        /// </summary>
        bool fixedAOMEnabled = false;
        public bool FixedAOMEnabled
        {
            get => fixedAOMEnabled;
            set
            {
                fixedAOMEnabled = value;

                if (fixedInterpolate.aom  != null)
                    fixedInterpolate.aom.SendCommand((value) ? "O1" : "O0");

                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMEnabled"));
            }
        }

        bool fixedAOMMode = false;
        /// <summary>
        /// Mirrors TunableAOMMode with AOMFEXTMODE and the fixed interpolator.
        /// </summary>
        public bool FixedAOMMode
        {
            get => fixedAOMMode;
            set
            {
                fixedAOMMode = value;

                if (FixedAOMUSBControl)
                    fixedInterpolate.aom.SendCommand((value) ? "I0" : "I1");
                else
                    laser.SendCommand("AOMFEXTMODE=" + ((value) ? "1" : "0"));

                OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMMode"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, so PropertyChanged and interpolation are triggered off the
        /// UI thread. It queries only when the laser is connected, not paused and the tunable AOM
        /// is available. For example, last 0 and ?VW 800 set Wavelength to 800 unless the box is
        /// being edited, then reinterpolate. lastLaserWavelength is updated even during an edit, so
        /// the same reading is not applied after focus leaves, and a 0 reading is ignored.
        /// </summary>
        private void MonitorWavelengthThread(Object stateInfo)
        {
            int lastLaserWavelength = 0;
            Thread.CurrentThread.Name = "MonitorWavelengthThread";
            while (monitorWavelengthThreadRunning)
            {
                if (laser != null && laser.Connected && !monitorWavelengthThreadPause && VariableAOMControlAvailable)
                {
                    int laserWavelength = 0;
                    int AOMTextMode = 0;
                    laser.GetParam("?VW", out laserWavelength);

                    if ((laserWavelength != lastLaserWavelength) && (laserWavelength != 0))
                    {
                        if(!LaserWaveLengthEdit)
                            Wavelength = laserWavelength;

                        lastLaserWavelength = laserWavelength;
                        InterpolateCurrentValues();
                    }
                    
                    // On NGX units the external-mode flags are read back only for the AOMs under
                    // laser control.
                    if (IsNGXChameleon) 
                    {
                        if (!VariableAOMUSBControl)
                        {
                            laser.GetParam("?AOMTEXTMODE", out AOMTextMode);
                            // Writes the backing field and raises the change by hand, so the
                            // setter's AOMTEXTMODE command is not echoed back to the laser.
                            tunableAOMMode = (AOMTextMode != 0) ? true : false;
                            OnPropertyChanged(new PropertyChangedEventArgs("TunableAOMMode"));
                        }

                        if (!FixedAOMUSBControl)
                        {
                            laser.GetParam("?AOMFEXTMODE", out AOMTextMode);
                            fixedAOMMode= (AOMTextMode != 0) ? true : false;
                            OnPropertyChanged(new PropertyChangedEventArgs("FixedAOMMode"));
                        }
                    }
                }

                Thread.Sleep(1000);
            }
        }


        private static void StallAOMCommsOnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AOMControlUserControl control = (AOMControlUserControl)d;

            control.StallAOMComms = (bool)e.NewValue;
        }

        /// <summary>
        /// Sets the thread culture to invariant around DoInterpolate and then sets it to en-GB;
        /// skipped entirely while StallAOMComms is true.
        /// </summary>
        private void InterpolateCurrentValues()
        {
            if (!StallAOMComms)
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                interpolate.Wavelength = Wavelength;
                interpolate.Transmission = TransmissionTextBox.NumericValue;
                interpolate.DoInterpolate();

                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            }
        }

        /// <summary>
        /// Same culture handling as InterpolateCurrentValues, but it passes only the transmission
        /// and has no stall check.
        /// </summary>
        private void FixedInterpolateCurrentValues()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            fixedInterpolate.Transmission = FixedTransmissionTextBox.NumericValue;
            fixedInterpolate.DoInterpolate();

            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
        }
    }
}


namespace WPFLibrary.Production_Controls
{
    /// <summary>
    /// As a MarkupExtension it hands XAML one static shared instance, created on first use. Convert
    /// maps true to "Disconnect" and false to "Connect", and ConvertBack is not supported, so it
    /// works only in one-way bindings.
    /// </summary>
    internal class ControlStateToStringConverter : MarkupExtension, IValueConverter
    {
        private static ControlStateToStringConverter _converter = null;

        public ControlStateToStringConverter()
        {
            
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if ( _converter == null)
            {
                _converter = new ControlStateToStringConverter();
            }
            return _converter;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? "Disconnect" : "Connect";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
