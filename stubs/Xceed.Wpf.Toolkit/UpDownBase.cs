// Stand-in for the Xceed WPF toolkit's number boxes (Xceed.Wpf.Toolkit), which no registry here serves.
// A text box holding a nullable number: typed text is parsed on Enter or on leaving the box, the value
// is kept between Minimum and Maximum, the Up/Down keys and the mouse wheel step it by Increment, and
// every change of Value raises ValueChanged.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public abstract class UpDownBase<T> : TextBox where T : struct, IComparable<T>, IFormattable
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(T?), typeof(UpDownBase<T>),
            new PropertyMetadata(null, OnLimitChanged));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(T?), typeof(UpDownBase<T>),
            new PropertyMetadata(null, OnLimitChanged));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(T?), typeof(UpDownBase<T>),
            new PropertyMetadata(null));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(UpDownBase<T>),
            new PropertyMetadata(string.Empty, OnFormatStringChanged));
        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        public T? Value { get { return (T?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public T? Minimum { get { return (T?)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public T? Maximum { get { return (T?)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public T? Increment { get { return (T?)GetValue(IncrementProperty); } set { SetValue(IncrementProperty, value); } }
        public string FormatString { get { return (string)GetValue(FormatStringProperty); } set { SetValue(FormatStringProperty, value); } }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>Reads a number from the text in the current culture; false when it is not one.</summary>
        protected abstract bool TryParse(string text, out T value);
        /// <summary>value + step, for the arrow keys and the wheel.</summary>
        protected abstract T Add(T value, T step);
        /// <summary>value - step, for the arrow keys and the wheel.</summary>
        protected abstract T Subtract(T value, T step);
        /// <summary>The step used when no Increment is set.</summary>
        protected abstract T DefaultIncrement { get; }

        /// <summary>Keeps value within Minimum..Maximum (either limit may be unset).</summary>
        public T? Clamp(T? value)
        {
            if (value == null)
                return null;
            T v = value.Value;
            if (Minimum != null && v.CompareTo(Minimum.Value) < 0)
                v = Minimum.Value;
            if (Maximum != null && v.CompareTo(Maximum.Value) > 0)
                v = Maximum.Value;
            return v;
        }

        /// <summary>Moves the value one Increment up (direction 1) or down (-1); an empty box starts from Minimum or zero.</summary>
        public void Step(int direction)
        {
            CommitText();
            T step = Increment ?? DefaultIncrement;
            T start = Value ?? Minimum ?? default(T);
            Value = Clamp(direction > 0 ? Add(start, step) : Subtract(start, step));
        }

        /// <summary>Takes the typed text as the new value; text that is no number puts back the current value.</summary>
        public void CommitText()
        {
            T parsed;
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (TryParse(Text, out parsed))
                Value = Clamp(parsed);
            ShowValue();
        }

        private void ShowValue()
        {
            string text = Value == null ? string.Empty : Value.Value.ToString(string.IsNullOrEmpty(FormatString) ? null : FormatString, CultureInfo.CurrentCulture);
            if (Text != text)
                Text = text;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Step(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
                CommitText();
            base.OnPreviewKeyDown(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (IsKeyboardFocusWithin)
            {
                Step(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            CommitText();
            base.OnLostFocus(e);
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            return ((UpDownBase<T>)d).Clamp((T?)value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UpDownBase<T> box = (UpDownBase<T>)d;
            box.ShowValue();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }

        private static void OnFormatStringChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((UpDownBase<T>)d).ShowValue();
        }
    }
}
