/*
 * Draws a progress bar by stretching the line element bar to the ratio of Value to MaxValue, and
 * redraws it whenever the value, maximum, colour or size changes. When Editable is true, a click
 * or drag turns the pointer's X position into a value and offers it to ValueChanged subscribers.
 * The new value is applied only if a subscriber sets allowChange to true. With no subscriber, a
 * mouse edit never changes the bar.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace WpfLibrary.UserControls {
    /// <summary>
    /// SeekBar.xaml の相互作用ロジック
    /// </summary>
    public partial class SeekBar : UserControl {
        /// <summary>
        /// allowChange arrives as false. A handler sets it to true to accept the proposed value.
        /// </summary>
        public delegate void ValueChangedHandler(object sender, double value, ref bool allowChange);
        public event ValueChangedHandler ValueChanged;

        private bool _mouseClick = false;
        private LinearGradientBrush _barBrush = new LinearGradientBrush();
        private double _maxValue = 100;
        private double _value = 0;
        private Color _barColor = Colors.Teal;

        public bool Editable { get; set; } = false;
        public double MaxValue {
            get {
                return _maxValue;
            }
            set {
                // Zero or negative maximums are ignored, which also keeps Drawbar from dividing by
                // zero. Example: a maximum going from 100 to 50 with a value of 80 clamps the
                // value to 50, and the bar is drawn full.
                if (value > 0) {
                    _maxValue = value;
                    if (_value > _maxValue) {
                        _value = _maxValue;
                    }
                    Drawbar();
                }
            }
        }

        public double Value {
            get {
                return _value;
            }
            // Clamps to the range 0 to MaxValue. With a maximum of 100, setting 150 stores 100 and
            // setting -5 stores 0.
            set {
                // 値が最大値を超えている場合や、0 以下の場合は超えないように制限
                if (value > _maxValue) {
                    _value = _maxValue;
                } else if (value < 0) {
                    _value = 0;
                } else {
                    _value = value;
                }
                Drawbar();
            }
        }

        public Color BarColor {
            get {
                return _barColor;
            }

            set {
                _barColor = value;
                SetBarBrush();
            }
        }

        public Brush BarBackground {
            get {
                return border.Background;
            }
            set {
                border.Background = value;
            }
        }

        /// <summary>
        /// SetBarBrush needs the bar element that InitializeComponent creates, so it must come
        /// after it.
        /// </summary>
        public SeekBar() {
            InitializeComponent();
            SetBarBrush();
        }

        private void SetBarBrush() {
            // Builds a gradient from the bar colour to light gray at a 90-degree angle and gives
            // it to the line's Stroke.
            _barBrush = new LinearGradientBrush(_barColor, Colors.LightGray, 90);
            bar.Stroke = _barBrush;
            Drawbar();
        }

        #region 描画する
        private void Drawbar() {
            // Example: with ActualWidth 200, a value of 25 and a maximum of 100, X2 is 50. Before
            // layout ActualWidth is 0, so the line stays empty until SizeChanged redraws it.
            bar.X2 = bar.ActualWidth * (_value / _maxValue);
        }
        #endregion

        #region レンダリング
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            Drawbar();
        }
        #endregion

        #region マウス処理
        private void UserControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (!Editable) {
                return;
            }
            _mouseClick = true;
            // Example: a click at X=150 on a control 300 wide with a maximum of 100 proposes 50.
            // The raw value goes to handlers, and clamping happens only in the Value setter.
            double value = _maxValue * ((e.GetPosition(control).X) / control.ActualWidth);
            bool allowChange = false;
            if (ValueChanged != null) {
                ValueChanged(this, value, ref allowChange);
            }
            if (allowChange) {
                Value = value;
            }
        }

        private void UserControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            _mouseClick = false;
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e) {
            if (!_mouseClick) {
                return;
            }
            if (!Editable) {
                return;
            }
            double value = _maxValue * ((e.GetPosition(control).X) / control.ActualWidth);
            bool allowChange = false;
            if (ValueChanged != null) {
                ValueChanged(this, value, ref allowChange);
            }
            if (allowChange) {
                Value = value;
            }
        }

        /// <summary>
        /// If the button was released outside the control, the control did not get the MouseUp.
        /// This resets the drag flag so that moving over the control does not keep editing.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e) {
            if (e.LeftButton == MouseButtonState.Released) {
                _mouseClick = false;
            }
        }
        #endregion
    }
}
