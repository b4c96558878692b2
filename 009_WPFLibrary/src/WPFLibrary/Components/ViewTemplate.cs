/*
 * Builds two WPF templates in code and caches each in a static field: a borderless button look for
 * Button controls and a right-aligned text cell for SourceDataModel rows in a ListView column.
 * Each property creates its template on the first get and returns the same instance on every later
 * get, so all controls that use it share one object. The button template puts a named Border and a
 * ContentPresenter in one Grid cell, and its triggers reach the Border through that name.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;
using WpfLibrary.Models;

namespace WpfLibrary.Components
{
    public static class ViewTemplate
    {
        #region FlatButtonなどで使用する枠なしボタンテンプレート
        private static ControlTemplate _flatButtonTemplate = null;

        /// <summary>
        /// Lazy getter: the whole template, triggers included, is built only while the field is
        /// still null, so later reads go straight to the return.
        /// </summary>
        public static ControlTemplate FlatButtonTemplate
        {
            get
            {
                if (_flatButtonTemplate == null)
                {
                    FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
                    // The name "border" is what every trigger setter uses as TargetName; renaming
                    // it here without changing the setters breaks them.
                    borderFactory.Name = "border";
                    // The 1-pixel border is always there but transparent, so when a trigger turns
                    // it gray the button keeps its size and its content does not shift.
                    borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                    borderFactory.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Colors.Transparent));
                    borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));

                    FrameworkElementFactory contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
                    contentFactory.SetValue(Border.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                    contentFactory.SetValue(Border.VerticalAlignmentProperty, VerticalAlignment.Center);
                    contentFactory.SetValue(Border.MarginProperty, new Thickness(4));

                    // Both children sit in the same Grid cell; the ContentPresenter, appended
                    // second, draws on top of the Border's background.
                    FrameworkElementFactory parentFactory = new FrameworkElementFactory(typeof(Grid));
                    parentFactory.AppendChild(borderFactory);
                    parentFactory.AppendChild(contentFactory);
                    _flatButtonTemplate = new ControlTemplate();
                    _flatButtonTemplate.VisualTree = parentFactory;
                    _flatButtonTemplate.TargetType = typeof(Button);

                    Trigger mouseEnterTrigger = new Trigger();
                    mouseEnterTrigger.Property = Button.IsMouseOverProperty;
                    mouseEnterTrigger.Value = true;
                    Setter mouseEnterSetter1 = new Setter();
                    mouseEnterSetter1.TargetName = "border";
                    mouseEnterSetter1.Property = Border.BorderBrushProperty;
                    mouseEnterSetter1.Value = new SolidColorBrush(Colors.Gray);
                    mouseEnterTrigger.Setters.Add(mouseEnterSetter1);
                    Setter mouseEnterSetter2 = new Setter();
                    mouseEnterSetter2.TargetName = "border";
                    mouseEnterSetter2.Property = Border.BackgroundProperty;
                    // A 90-degree angle gives a vertical gradient, light gray at the top fading to
                    // transparent at the bottom.
                    mouseEnterSetter2.Value = new LinearGradientBrush(Colors.LightGray, Colors.Transparent ,90);
                    mouseEnterTrigger.Setters.Add(mouseEnterSetter2);

                    Trigger isPressedTrigger = new Trigger();
                    isPressedTrigger.Property = Button.IsPressedProperty;
                    isPressedTrigger.Value = true;
                    Setter isPressedSetter1 = new Setter();
                    isPressedSetter1.TargetName = "border";
                    isPressedSetter1.Property = Border.BorderBrushProperty;
                    isPressedSetter1.Value = new SolidColorBrush(Colors.Gray);
                    isPressedTrigger.Setters.Add(isPressedSetter1);
                    Setter isPressedSetter2 = new Setter();
                    isPressedSetter2.TargetName = "border";
                    isPressedSetter2.Property = Border.BackgroundProperty;
                    isPressedSetter2.Value = new LinearGradientBrush(Colors.Gray, Colors.LightGray, 90);
                    isPressedTrigger.Setters.Add(isPressedSetter2);

                    // Order matters: a pressed button is also under the mouse, and when both
                    // triggers set the same property the one added later wins, so the pressed
                    // brushes replace the hover brushes.
                    _flatButtonTemplate.Triggers.Add(mouseEnterTrigger);
                    _flatButtonTemplate.Triggers.Add(isPressedTrigger);
                }

                return _flatButtonTemplate;
            }
        }
        #endregion
        
        #region IgainをListViewのカラムに表示するためのテンプレート
        /// <summary>
        /// Null until GainCellTemplate is first read; after that one instance serves every cell.
        /// </summary>
        private static DataTemplate _gainCellTemplate = null;

        public static DataTemplate GainCellTemplate
        {
            get
            {
                if (_gainCellTemplate == null)
                {
                    FrameworkElementFactory textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
                    // The cell shows the row's GainText and takes its colour from GainTextBrush,
                    // both read from the row's data context.
                    textBlockFactory.SetBinding(TextBlock.TextProperty, new Binding("GainText"));
                    textBlockFactory.SetValue(TextBlock.ForegroundProperty, new Binding("GainTextBrush"));
                    textBlockFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                    textBlockFactory.SetValue(TextBlock.MarginProperty, new Thickness(2,0, 0, 0));
                    // A stretched TextBlock with right alignment keeps numbers flush with the
                    // column's right edge; text wider than the column is cut at a word and ends in
                    // an ellipsis.
                    textBlockFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
                    textBlockFactory.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                    _gainCellTemplate = new DataTemplate();
                    _gainCellTemplate.VisualTree = textBlockFactory;
                    _gainCellTemplate.DataType = typeof(SourceDataModel);
                }

                return _gainCellTemplate;
            }
        }
        #endregion
    }
}
