/*
 * A ListView subclass that shows its rows in a GridView built from a shared ColumnDataCollection
 * and draws each row with a template made in code. The template's triggers read each row's
 * IsSelected, IsMouseOver and a ListItemStatus value kept in its Tag, so the same selection looks
 * different while the list has keyboard focus, lacks it, or is a drag target. Mouse handlers
 * select items by plain click, Shift range and Ctrl toggle, and hold back a plain click on a
 * selected item until mouse up so a drag can carry the whole selection. They also detect a drag
 * start, highlight drop targets and auto-scroll near the edges, and report file drops. Column
 * headers raise sort clicks with an arrow and offer a context menu to hide or show columns. Width
 * and visibility changes go through the collection's events, so every list sharing one collection
 * stays in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Ink;
using System.Windows.Shapes;
using System.Windows.Media;

namespace WpfLibrary.CustomControls
{
    public class CustomListView : ListView
    {
        /// <summary>
        /// Shared brushes for all lists. SetStyle copies the references held at construction time
        /// into the item template, so assigning a new brush to a field later affects only lists
        /// constructed afterwards. Each gradient runs at 90 degrees, so the first color is at the
        /// top and the second at the bottom.
        /// </summary>
        public static class Config
        {
            public static SolidColorBrush BackgroundBrush = new SolidColorBrush(Colors.Transparent);
            public static SolidColorBrush BorderBrush = new SolidColorBrush(Colors.Transparent);

            public static LinearGradientBrush SelectedBackgroundBrush = new LinearGradientBrush(Color.FromArgb(255, 246, 251, 253), Color.FromArgb(255, 213, 239, 252), 90d);
            public static SolidColorBrush SelectedBorderBrush = new SolidColorBrush(Color.FromArgb(255, 153, 222, 253));

            public static LinearGradientBrush HoverBackgroundBrush = new LinearGradientBrush(Color.FromArgb(255, 245, 250, 253), Color.FromArgb(255, 232, 245, 253), 90d);
            public static SolidColorBrush HoverBorderBrush = new SolidColorBrush(Color.FromArgb(255, 216, 240, 250));

            public static LinearGradientBrush DeactiveSelectedBackgroundBrush = new LinearGradientBrush(Color.FromArgb(255, 250, 250, 251), Color.FromArgb(255, 229, 229, 229), 90d);
            public static SolidColorBrush DeactiveSelectedBorderBrush = new SolidColorBrush(Color.FromArgb(255, 217, 217, 217));

            public static LinearGradientBrush DragOverBackgroundBrush = new LinearGradientBrush(Color.FromArgb(255, 255, 240, 240), Color.FromArgb(255, 252, 213, 213), 90d);
            public static SolidColorBrush DragOverBorderBrush = new SolidColorBrush(Color.FromArgb(255, 252, 50, 50));
        }

        /// <summary>
        /// Describes one column. HeaderText is also the key that SetHeaderWidth, SetHeaderVisible
        /// and the width-sync handler match on, so columns with the same text are indistinguishable
        /// there and only the first match is changed.
        /// </summary>
        public class ColumnData
        {
            public string HeaderText = string.Empty;
            /// <summary>
            /// Applied as the GridViewColumn width for non-static columns only; static columns are
            /// sized by their content.
            /// </summary>
            public double HeaderWidth = 100;
            public HorizontalAlignment HeaderAlignment = HorizontalAlignment.Left;
            public DataTemplate Template = null;
            /// <summary>
            /// When false, the header context menu shows this column as checked and disabled, so
            /// the user cannot hide it from there.
            /// </summary>
            public bool EnableHidden = true;
            public bool IsVisible = true;
            public bool EnableSort = true;
            /// <summary>
            /// A static column gets a plain bordered header with no sort, menu or resize handlers
            /// and no arrow slot, and it is skipped when the sort column index is counted.
            /// </summary>
            public bool IsStatic = false;
        }

        /// <summary>
        /// Holds the column definitions shared by one or more lists and reports width and
        /// visibility changes through events. The sender argument carries the list that made the
        /// change, so each list can tell its own changes from changes made by others.
        /// </summary>
        public class ColumnDataCollection : ObservableCollection<ColumnData>
        {
            public delegate void ColumnDataChangedHandler(CustomListView sender, ColumnData data);
            public event ColumnDataChangedHandler HeaderWidthChanged;
            public event ColumnDataChangedHandler HeadeVisibleChanged;

            /// <summary>
            /// Updates the first column whose HeaderText matches. It returns true and raises
            /// HeaderWidthChanged only when the width actually differs; a missing header or an
            /// equal width returns false with no event. This equality check is what stops two lists
            /// sharing the collection from echoing a resize back and forth.
            /// </summary>
            public bool SetHeaderWidth(CustomListView sender, string headerText, double size)
            {
                foreach (ColumnData data in this)
                {
                    if (data.HeaderText == headerText)
                    {
                        if (data.HeaderWidth != size)
                        {
                            data.HeaderWidth = size;
                            if (HeaderWidthChanged != null)
                            {
                                HeaderWidthChanged(sender, data);
                            }
                            return true;
                        }
                        break;
                    }
                }
                return false;
            }

            /// <summary>
            /// Same lookup as SetHeaderWidth, but for visibility. It returns true and raises
            /// HeadeVisibleChanged only when the flag actually changes, and does nothing for an
            /// unknown header.
            /// </summary>
            public bool SetHeaderVisible(CustomListView sender, string headerText, bool isVisible)
            {
                foreach (ColumnData data in this)
                {
                    if (data.HeaderText == headerText)
                    {
                        if (data.IsVisible != isVisible)
                        {
                            data.IsVisible = isVisible;
                            if (HeadeVisibleChanged != null)
                            {
                                HeadeVisibleChanged(sender, data);
                            }
                            return true;
                        }
                        break;
                    }
                }
                return false;
            }

            /// <summary>
            /// Sets every column to one visibility and raises HeadeVisibleChanged once with null
            /// data, not once per column. If no column changed, no event is raised and false is
            /// returned, for example when all columns are already visible and true is requested.
            /// </summary>
            public bool SetHeaderAllVisible(CustomListView sender, bool isVisible)
            {
                bool isNeedUpdate = false;
                foreach (ColumnData data in this)
                {
                    if (data.IsVisible != isVisible)
                    {
                        data.IsVisible = isVisible;
                        isNeedUpdate = true;
                    }
                }
                if (isNeedUpdate && HeadeVisibleChanged != null)
                {
                    HeadeVisibleChanged(sender, null);
                }
                return isNeedUpdate;
            }
        }

        /// <summary>
        /// The ascending flag passed to ColumnHeaderClicked is the arrow direction after the click;
        /// this control only draws the arrow, and subscribers do the sorting.
        /// </summary>
        public delegate void ColumnDataHandler(object sender, ColumnData data, bool ascending);
        public delegate void ListViewItemHandler(object sender, ListViewItem item, MouseButtonEventArgs e);
        public delegate void ListViewItemsHandler(object sender, IList items);
        /// <summary>
        /// Subscribers set allowDrop to true to mark the item under the drag as a drop target; it
        /// starts as false, so with no subscriber no item is highlighted.
        /// </summary>
        public delegate void DragEnterHandler(object sender, ListViewItem item, System.Windows.DragEventArgs e, ref bool allowDrop);
        /// <summary>
        /// Receives the dropped file paths and the ListViewItem under the drop point, which is null
        /// when the drop lands outside any row.
        /// </summary>
        public delegate void FileDropHandler(object sender, List<string> files, ListViewItem item, DragDropEffects effects);
        public event ColumnDataHandler ColumnHeaderClicked;
        public event ListViewItemHandler ListViewItemClicked;
        public event ListViewItemHandler ListViewItemDoubleClicked;
        public event ListViewItemHandler ListViewItemLeftMouseButtonDown;
        public event ListViewItemsHandler ListViewItemDragStarting;
        public event ListViewItemsHandler ListViewItemRightMouseUp;
        public event ListViewItemsHandler SelectStatusChanged;
        public event DragEnterHandler ListViewItemDragEnter;
        public event System.Windows.DragEventHandler ListViewItemDragLeave;
        public event FileDropHandler FileDrop;
        public event EventHandler Enter;
        public event EventHandler Leave;
        public bool HasFocus { get { return _hasFocus; } }

        /// <summary>
        /// Stored in each ListViewItem's Tag and read by the template triggers: Active means the
        /// list has focus, Deactive means it does not, and DragOver marks a drop target.
        /// </summary>
        public enum ListItemStatus { Active = 0, Deactive, DragOver };

        /// <summary>
        /// The arrow polygons are built once and moved between header slots rather than recreated.
        /// SetStyle must run before UpdateView so containers for any items get the custom template
        /// and per-item handlers.
        /// </summary>
        public CustomListView()
        {
            _arrowAscendingImage = new Polygon();
            _arrowAscendingImage.Width = 8;
            _arrowAscendingImage.Height = 8;
            // The ascending arrow is a triangle pointing down, filling the lower half of the box;
            // the descending arrow below points up from the upper half.
            _arrowAscendingImage.Points.Add(new Point(0, 3));
            _arrowAscendingImage.Points.Add(new Point(7, 3));
            _arrowAscendingImage.Points.Add(new Point(3, 7));
            _arrowAscendingImage.Fill = Brushes.LightGray;

            _arrowDescendingImage = new Polygon();
            _arrowDescendingImage.Width = 7;
            _arrowDescendingImage.Height = 7;
            _arrowDescendingImage.Points.Add(new Point(0, 3));
            _arrowDescendingImage.Points.Add(new Point(7, 3));
            _arrowDescendingImage.Points.Add(new Point(3, 0));
            _arrowDescendingImage.Fill = Brushes.LightGray;

            // The timer is used as a one-shot delay: each tick scrolls at most one row and then
            // stops the timer.
            _scrollTimer.Interval = TimeSpan.FromMilliseconds(150);
            _scrollTimer.Tick += new EventHandler(_scrollTimer_Tick);

            // AllowDrop is needed for the per-item DragEnter, DragLeave and Drop handlers and for
            // file drops on the list to be raised at all.
            this.AllowDrop = true;
            this.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(CustomListView_PreviewMouseLeftButtonUp);
            this.PreviewMouseRightButtonUp += new MouseButtonEventHandler(CustomListView_PreviewMouseRightButtonUp);
            this.Drop += new System.Windows.DragEventHandler(CustomListView_Drop);
            this.Loaded += new RoutedEventHandler(CustomListView_Loaded);
            this.SelectionChanged += new SelectionChangedEventHandler(CustomListView_SelectionChanged);
            this.GotFocus += new RoutedEventHandler(CustomListView_GotFocus);
            this.LostFocus += new RoutedEventHandler(CustomListView_LostFocus);
            this.PreviewGotKeyboardFocus += new KeyboardFocusChangedEventHandler(CustomListView_PreviewGotKeyboardFocus);
            this.IsKeyboardFocusWithinChanged += new DependencyPropertyChangedEventHandler(CustomListView_IsKeyboardFocusWithinChanged);
            this.PreviewKeyDown += new KeyEventHandler(CustomListView_PreviewKeyDown);
            SetStyle();
            UpdateView();
        }

        /// <summary>
        /// The first call, made outside multi-select mode, selects the focused item; each later
        /// call while in the mode toggles it. Once in the mode, plain Up and Down move focus
        /// without changing the selection, and Escape leaves the mode.
        /// </summary>
        public void SetMultiSelectItem()
        {
            if (_focusedItem != null)
            {
                if (!_multiSelectMode)
                {
                    _focusedItem.IsSelected = true;
                }
                else
                {
                    _focusedItem.IsSelected = !_focusedItem.IsSelected;
                }
            }
            _multiSelectMode = true;
        }

        /// <summary>
        /// Builds the item container style in code. The bottom margin of -2 overlaps each row with
        /// the next by two pixels, and the Tag setter gives every new container the Deactive status
        /// until focus handling changes it.
        /// </summary>
        private void SetStyle()
        {
            Style style = new Style();
            style.TargetType = typeof(ListViewItem);
            style.Setters.Add(new Setter(ListViewItem.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(ListViewItem.SnapsToDevicePixelsProperty, true));
            style.Setters.Add(new Setter(ListViewItem.OverridesDefaultStyleProperty, true));
            style.Setters.Add(new Setter(ListViewItem.MarginProperty, new Thickness(0, 0, 0, -2)));
            style.Setters.Add(new Setter(ListViewItem.TagProperty, ListItemStatus.Deactive));

            // The template's only visuals are a rounded Border named "Border" holding a
            // GridViewRowPresenter, so all trigger setters target that name.
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "Border";
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(2));
            borderFactory.SetValue(Border.MarginProperty, new Thickness(0, 0, 0, 0));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            borderFactory.SetValue(Border.SnapsToDevicePixelsProperty, true);
            borderFactory.SetValue(Border.BackgroundProperty, Config.BackgroundBrush);
            borderFactory.SetValue(Border.BorderBrushProperty, Config.BorderBrush);
            FrameworkElementFactory gridFactory = new FrameworkElementFactory(typeof(GridViewRowPresenter));
            gridFactory.Name = "GridViewRowPresenter";
            gridFactory.SetValue(GridViewRowPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(gridFactory);

            // Selected rows use the blue brushes only while the Tag is Active, that is, while the
            // list has focus.
            MultiTrigger selectTrigger1 = new MultiTrigger();
            selectTrigger1.Conditions.Add(new Condition(ListViewItem.IsSelectedProperty, true));
            selectTrigger1.Conditions.Add(new Condition(ListViewItem.TagProperty, ListItemStatus.Active));
            selectTrigger1.Setters.Add(new Setter(ListViewItem.BackgroundProperty, Config.SelectedBackgroundBrush, "Border"));
            selectTrigger1.Setters.Add(new Setter(ListViewItem.BorderBrushProperty, Config.SelectedBorderBrush, "Border"));

            // Selected rows in a list without focus use the grey Deactive brushes instead.
            MultiTrigger selectTrigger2 = new MultiTrigger();
            selectTrigger2.Conditions.Add(new Condition(ListViewItem.IsSelectedProperty, true));
            selectTrigger2.Conditions.Add(new Condition(ListViewItem.TagProperty, ListItemStatus.Deactive));
            selectTrigger2.Setters.Add(new Setter(ListViewItem.BackgroundProperty, Config.DeactiveSelectedBackgroundBrush, "Border"));
            selectTrigger2.Setters.Add(new Setter(ListViewItem.BorderBrushProperty, Config.DeactiveSelectedBorderBrush, "Border"));

            MultiTrigger normalTrigger = new MultiTrigger();
            normalTrigger.Conditions.Add(new Condition(ListViewItem.IsSelectedProperty, false));
            normalTrigger.Conditions.Add(new Condition(ListViewItem.IsMouseOverProperty, false));
            normalTrigger.Setters.Add(new Setter(ListViewItem.BackgroundProperty, Config.BackgroundBrush, "Border"));
            normalTrigger.Setters.Add(new Setter(ListViewItem.BorderBrushProperty, Config.BorderBrush, "Border"));

            MultiTrigger hoverTrigger = new MultiTrigger();
            hoverTrigger.Conditions.Add(new Condition(ListViewItem.IsSelectedProperty, false));
            hoverTrigger.Conditions.Add(new Condition(ListViewItem.IsMouseOverProperty, true));
            hoverTrigger.Setters.Add(new Setter(ListViewItem.BackgroundProperty, Config.HoverBackgroundBrush, "Border"));
            hoverTrigger.Setters.Add(new Setter(ListViewItem.BorderBrushProperty, Config.HoverBorderBrush, "Border"));

            // Added last so that, when its condition holds together with another trigger's, its
            // brushes win; a row being dragged over turns red whether or not it is selected or
            // hovered.
            MultiTrigger dragTrigger = new MultiTrigger();
            dragTrigger.Conditions.Add(new Condition(ListViewItem.TagProperty, ListItemStatus.DragOver));
            dragTrigger.Setters.Add(new Setter(ListViewItem.BackgroundProperty, Config.DragOverBackgroundBrush, "Border"));
            dragTrigger.Setters.Add(new Setter(ListViewItem.BorderBrushProperty, Config.DragOverBorderBrush, "Border"));
            
            ControlTemplate template = new ControlTemplate();
            template.TargetType = typeof(ListViewItem);
            template.VisualTree = borderFactory;
            template.Triggers.Add(selectTrigger1);
            template.Triggers.Add(selectTrigger2);
            template.Triggers.Add(normalTrigger);
            template.Triggers.Add(hoverTrigger);
            template.Triggers.Add(dragTrigger);

            style.Setters.Add(new Setter(ListViewItem.TemplateProperty, template));
            // Event setters attach these handlers to every container the list generates, including
            // containers created later by virtualization or scrolling.
            style.Setters.Add(new EventSetter(ListViewItem.MouseDoubleClickEvent, new MouseButtonEventHandler(CustomListViewItem_MouseDoubleClick)));
            style.Setters.Add(new EventSetter(ListViewItem.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(CustomListViewItem_PreviewMouseLeftButtonDown)));
            style.Setters.Add(new EventSetter(ListViewItem.PreviewMouseMoveEvent, new MouseEventHandler(CustomListViewItem_PreviewMouseMove)));
            style.Setters.Add(new EventSetter(ListViewItem.PreviewMouseRightButtonDownEvent, new MouseButtonEventHandler(CustomListViewItem_PreviewMouseRightButtonDown)));
            style.Setters.Add(new EventSetter(ListViewItem.PreviewMouseRightButtonUpEvent, new MouseButtonEventHandler(CustomListViewItem_PreviewMouseRightButtonUp)));
            style.Setters.Add(new EventSetter(ListViewItem.GotFocusEvent, new RoutedEventHandler(CustomListViewItem_GotFocus)));
            style.Setters.Add(new EventSetter(ListViewItem.DragEnterEvent, new System.Windows.DragEventHandler(CustomListViewItem_DragEnter)));
            style.Setters.Add(new EventSetter(ListViewItem.DragLeaveEvent, new System.Windows.DragEventHandler(CustomListViewItem_DragLeave)));
            style.Setters.Add(new EventSetter(ListViewItem.DropEvent, new System.Windows.DragEventHandler(CustomListViewItem_Drop)));
            style.Setters.Add(new EventSetter(ListViewItem.LoadedEvent, new RoutedEventHandler(CustomListViewItem_Loaded)));

            this.ItemContainerStyle = style;
        }

        private Polygon _arrowAscendingImage = null;
        private Polygon _arrowDescendingImage = null;
        /// <summary>
        /// Counts only visible, non-static columns, matching the order of _arrowBorders; it
        /// survives UpdateView, so after columns are hidden the arrow stays on whichever column now
        /// has that position, or disappears if the index is past the end.
        /// </summary>
        private int _arrowColumnIndex = 0;
        private bool _isArrowAscending = true;
        /// <summary>
        /// One empty 8x8 slot per visible non-static header, in display order; UpdateHeaderArrow
        /// places the single arrow polygon into one of them.
        /// </summary>
        private List<Border> _arrowBorders = new List<Border>();
        /// <summary>
        /// Rebuilds the whole GridView from the column data each time instead of editing columns in
        /// place. Hidden columns are left out completely.
        /// </summary>
        public void UpdateView()
        {
            // Checked by Header_SizeChanged so header size changes during the rebuild are not
            // written back into the column data.
            _isColumnUpdating = true;

            GridView gridView = new GridView();
            // A Polygon can have only one visual parent, so the arrows are detached from the old
            // header slots before a new slot receives them; otherwise assigning the same polygon
            // to a new Border would throw.
            for (int i = 0; i < _arrowBorders.Count; i++)
            {
                _arrowBorders[i].Child = null;
            }
            _arrowBorders.Clear();

            for (int i = 0; _columnDatas != null && i < _columnDatas.Count; i++)
            {
                if (_columnDatas[i].IsVisible)
                {
                    if (_columnDatas[i].IsStatic == false)
                    {
                        GridViewColumnHeader header = new GridViewColumnHeader();
                        header.HorizontalContentAlignment = _columnDatas[i].HeaderAlignment;
                        // The Tag links the header back to its ColumnData; the click, menu and
                        // resize handlers all read it from here.
                        header.Tag = _columnDatas[i];
                        header.Padding = new Thickness(2);
                        header.MouseLeftButtonDown += new MouseButtonEventHandler(Header_MouseLeftButtonDown);
                        header.MouseRightButtonDown += new MouseButtonEventHandler(Header_MouseRightButtonDown);
                        header.SizeChanged += new SizeChangedEventHandler(Header_SizeChanged);
                        DockPanel panel = new DockPanel();
                        Border border = new Border();
                        border.Width = 8;
                        border.Height = 8;
                        _arrowBorders.Add(border);
                        DockPanel.SetDock(border, Dock.Right);
                        panel.Children.Add(border);
                        TextBlock textBlock = new TextBlock();
                        textBlock.Text = _columnDatas[i].HeaderText;
                        textBlock.TextAlignment = TextAlignment.Left;
                        textBlock.Padding = new Thickness(4, 0, 10, 0);
                        panel.Children.Add(textBlock);
                        header.Content = panel;
                        GridViewColumn gridViewColumn = new GridViewColumn();
                        gridViewColumn.CellTemplate = _columnDatas[i].Template;
                        gridViewColumn.Width = _columnDatas[i].HeaderWidth;
                        gridViewColumn.Header = header;
                        gridView.Columns.Add(gridViewColumn);
                    }
                    else
                    {
                        // Static columns replace the header's whole template with a grey bordered
                        // ContentPresenter and attach no mouse or size handlers, so they cannot be
                        // sorted, resized into the data, or used to open the menu through a left
                        // or right click on the header.
                        FrameworkElementFactory grid = new FrameworkElementFactory(typeof(ContentPresenter));
                        grid.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                        grid.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                        grid.SetValue(ContentPresenter.MarginProperty, new Thickness(2));

                        FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
                        border.SetValue(Border.BackgroundProperty, new SolidColorBrush(Colors.WhiteSmoke));
                        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                        border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Colors.LightGray));
                        border.SetValue(Border.MarginProperty, new Thickness(-3, -1, 0, 0));
                        border.AppendChild(grid);

                        ControlTemplate template = new ControlTemplate();
                        template.VisualTree = border;
                        template.TargetType = typeof(GridViewColumnHeader);

                        GridViewColumnHeader header = new GridViewColumnHeader();
                        header.HorizontalContentAlignment = _columnDatas[i].HeaderAlignment;
                        header.Tag = _columnDatas[i];
                        header.Template = template;
                        GridViewColumn gridViewColumn = new GridViewColumn();
                        gridViewColumn.CellTemplate = _columnDatas[i].Template;
                        gridViewColumn.Header = header;
                        gridView.Columns.Add(gridViewColumn);
                    }
                }
            }

            // The arrow is placed before the view is swapped so the new headers appear with the
            // current sort arrow already in place.
            UpdateHeaderArrow();
            this.View = gridView;

            _isColumnUpdating = false;
        }

        /// <summary>
        /// Clears every slot, then puts the arrow matching _isArrowAscending into the slot at
        /// _arrowColumnIndex; if that index is beyond the slot count, no arrow is shown.
        /// </summary>
        private void UpdateHeaderArrow()
        {
            for (int i = 0; i < _arrowBorders.Count; i++)
            {
                _arrowBorders[i].Child = null;
            }

            for (int i = 0; i < _arrowBorders.Count; i++)
            {
                if (i == _arrowColumnIndex)
                {
                    if (_isArrowAscending == true)
                    {
                        _arrowBorders[i].Child = _arrowAscendingImage;
                    }
                    else
                    {
                        _arrowBorders[i].Child = _arrowDescendingImage;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Assigning a different collection subscribes this list to its change events and rebuilds
        /// the columns. A null collection is accepted and produces an empty GridView.
        /// </summary>
        public ColumnDataCollection ColumnDatas
        {
            get { return _columnDatas; }
            set
            {
                if (_columnDatas != value)
                {
                    _columnDatas = value;
                    if (_columnDatas != null)
                    {
                        _columnDatas.HeaderWidthChanged += new ColumnDataCollection.ColumnDataChangedHandler(_columnDatas_HeaderWidthChanged);
                        _columnDatas.HeadeVisibleChanged += new ColumnDataCollection.ColumnDataChangedHandler(_columnDatas_HeadeVisibleChanged);
                    }
                    UpdateView();
                }
            }
        }

        public ListBoxItem FocusedItem { get { return _focusedItem; } }
        public bool MultiSelectMode { get { return _multiSelectMode; } set { _multiSelectMode = value; } }
        public bool AllowSort { get { return _allowSort; } set { _allowSort = value; } }
        
        /// <summary>
        /// Reads and writes the vertical offset of the inner ScrollViewer found on Loaded; before
        /// that it reads 0 and ignores writes.
        /// </summary>
        public double ScrollOffset
        {
            get
            {
                if (_scrollViewer != null)
                {
                    return _scrollViewer.VerticalOffset;
                }
                return 0d;
            }
            set
            {
                if (_scrollViewer != null)
                {
                    _scrollViewer.ScrollToVerticalOffset(value);
                }
            }
        }

        public bool IsEnableHeaderMenu { get { return _isEnableHeaderMenu; } set { _isEnableHeaderMenu = value; } }
        public void ScrollToTop()
        {
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollToTop();
            }
        }

        /// <summary>
        /// Matches the model by reference. It scrolls to the top first and then brings the model
        /// into view, so the row ends up at a predictable place. If the row's container has not
        /// been generated yet, the focus request is kept in _requireFocusItem and applied by
        /// CustomListViewItem_Loaded. If no item matches, only the focused item is cleared and the
        /// selection is left unchanged.
        /// </summary>
        protected void SetSelectItem(object model)
        {
            _multiSelectMode = false;
            this.ScrollToTop();
            foreach (object item in this.Items)
            {
                if (item == model)
                {
                    this.ScrollIntoView(item);
                    ListBoxItem lbi = (ListBoxItem)this.ItemContainerGenerator.ContainerFromItem(item);
                    if (lbi != null)
                    {
                        lbi.Focus();
                        _focusedItem = lbi;
                        _requireFocusItem = null;
                    }
                    else
                    {
                        _requireFocusItem = item;
                    }
                    this.SelectedItems.Clear();
                    this.SelectedItems.Add(item);
                    this.SelectedItem = item;
                    return;
                }
            }
            _focusedItem = null;
        }

        /// <summary>
        /// Selects every item contained in models, matched with List.Contains (Equals). The models
        /// are added in the list's own order, not the order of the argument. When focusModel is
        /// null, the first listed item found in models gets focus.
        /// </summary>
        protected void SetSelectItems(List<object> models, object focusModel)
        {
            _multiSelectMode = false;
            // Clearing the selection can move the view, so the offset is saved before and restored
            // after; ScrollIntoView then brings the focused item into view from that restored
            // position.
            this.BackupScrollOffset();
            this.SelectedItems.Clear();
            _focusedItem = null;
            object item;
            ListBoxItem lbi;
            if (focusModel == null)
            {
                foreach (object model in this.Items)
                {
                    item = model;
                    if (models.Contains(item))
                    {
                        focusModel = item;
                        break;
                    }
                }
            }
            this.RestoreScrollOffset();
            if (focusModel != null)
            {
                this.ScrollIntoView(focusModel);
                lbi = (ListBoxItem)this.ItemContainerGenerator.ContainerFromItem(focusModel);
                if (lbi != null)
                {
                    lbi.Focus();
                    _focusedItem = lbi;
                }
            }
            foreach (object model in this.Items)
            {
                item = model;
                if (models.Contains(item))
                {
                    this.SelectedItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Does nothing on an empty list; otherwise selects and focuses the first item through
        /// SetSelectItem.
        /// </summary>
        public void SelectFirst()
        {
            if (this.Items.Count > 0)
            {
                this.SetSelectItem(this.Items[0]);
            }
        }

        /// <summary>
        /// Saves item references and the scroll offset so RestoreSelectedItems can reselect the
        /// same objects after the items are refreshed. The two calls are used as a pair, backup
        /// first.
        /// </summary>
        protected void BackupSelectedItems()
        {
            _selectedItems.Clear();
            foreach (object item in this.SelectedItems)
            {
                _selectedItems.Add(item);
            }
            _selectedItem = this.SelectedItem;
            this.BackupScrollOffset();
        }

        /// <summary>
        /// Re-adds the saved items, restores the offset, then sets SelectedItem and focuses its
        /// container when one has been generated.
        /// </summary>
        protected void RestoreSelectedItems()
        {
            this.SelectedItems.Clear();
            foreach (object item in _selectedItems)
            {
                this.SelectedItems.Add(item);
            }
            this.RestoreScrollOffset();
            this.SelectedItem = _selectedItem;
            if (this.SelectedItem != null)
            {
                this.ScrollIntoView(this.SelectedItem);
                ListBoxItem lbi = (ListBoxItem)this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem);
                if (lbi != null)
                {
                    lbi.Focus();
                }
            }
        }

        protected void BackupScrollOffset()
        {
            if (_scrollViewer != null)
            {
                _scrollOffset = _scrollViewer.VerticalOffset;
            }
        }

        protected void RestoreScrollOffset()
        {
            if (_scrollViewer != null)
            {
                _scrollViewer.ScrollToVerticalOffset(_scrollOffset);
            }
        }

        /// <summary>
        /// Sets the status Tag on the ListViewItems returned for the list, which the template
        /// triggers use to switch selected rows between blue and grey. It also overwrites a
        /// DragOver status. Containers created later get their status in CustomListViewItem_Loaded.
        /// </summary>
        public void SetActiveStatus(bool isActive)
        {
            List<DependencyObject> items = Components.Utility.GetChildDependencyObjects(this, typeof(ListViewItem));
            foreach (DependencyObject item in items)
            {
                if (isActive == true)
                {
                    ((ListViewItem)item).Tag = ListItemStatus.Active;
                }
                else
                {
                    ((ListViewItem)item).Tag = ListItemStatus.Deactive;
                }
            }
        }

        private List<object> _selectedItems = new List<object>();
        /// <summary>
        /// The saved SelectedItem for RestoreSelectedItems; it is replaced by BackupSelectedItems.
        /// </summary>
        private object _selectedItem = new object();
        private ScrollViewer _scrollViewer = null;
        private double _scrollOffset = 0d;
        /// <summary>
        /// Set in PreviewGotKeyboardFocus when focus first enters the list and consumed by the next
        /// CustomListView_GotFocus, so the focus-entry work there runs once per entry.
        /// </summary>
        private bool _requireFocusing = false;
        /// <summary>
        /// A data item whose container should be focused as soon as it is loaded; set by
        /// SetSelectItem when the container did not exist yet.
        /// </summary>
        private object _requireFocusItem = null;
        /// <summary>
        /// True between focus entering the list and leaving it; it decides whether rows get the
        /// Active or Deactive status and whether SelectStatusChanged is raised.
        /// </summary>
        private bool _hasFocus = false;
        private ColumnDataCollection _columnDatas = new ColumnDataCollection();
        /// <summary>
        /// The last ListViewItem that received focus; the multi-select keys move from it and focus
        /// entry returns to it.
        /// </summary>
        private ListBoxItem _focusedItem = null;
        private bool _multiSelectMode = false;
        private bool _allowSort = true;
        private bool _isEnableHeaderMenu = true;
        /// <summary>
        /// Takes the first ScrollViewer in the list returned for this control; until Loaded has
        /// run, all scroll offset helpers do nothing.
        /// </summary>
        private void CustomListView_Loaded(object sender, RoutedEventArgs e)
        {
            List<DependencyObject> items = Components.Utility.GetChildDependencyObjects(this, typeof(ScrollViewer));
            if (items != null && items.Count > 0)
            {
                _scrollViewer = items[0] as ScrollViewer;
            }
        }

        /// <summary>
        /// Press state shared by the item mouse-down, mouse-move and list mouse-up handlers:
        /// _mouseDown stays true until the pointer moves more than two pixels or the button is
        /// released, and _mouseDownIndex is set only for presses that should become a click on
        /// release.
        /// </summary>
        private bool _mouseDown = false;
        private Point _mouseDownPoint = new Point();
        private int _mouseDownIndex = -1;
        private void CustomListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _multiSelectMode = false;
            if (ListViewItemDoubleClicked != null)
            {
                ListViewItemDoubleClicked(this, (ListViewItem)sender, e);
            }
        }

        /// <summary>
        /// Only the first click of a press sequence is handled; a second click is left to the
        /// double-click handler. Focusing the item first makes CustomListViewItem_GotFocus record
        /// it as the focused item.
        /// </summary>
        private void CustomListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                _multiSelectMode = false;
                ListViewItem lvi = sender as ListViewItem;
                lvi.Focus();

                _mouseDown = true;
                _mouseDownPoint = e.GetPosition(this);
                // A plain press on an item that is already selected is marked handled so the
                // ListView does not collapse a multi-selection to this one item yet; that lets a
                // drag carry the whole selection. If no drag starts, the mouse-up handler then
                // selects just this item.
                if (lvi.IsSelected == true && Keyboard.Modifiers == ModifierKeys.None)
                {
                    if (e.ClickCount == 1)
                    {
                        _mouseDown = true;
                        _mouseDownPoint = e.GetPosition(this);
                        _mouseDownIndex = this.Items.IndexOf(lvi.Content);
                        e.Handled = true;
                    }
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    int selectedIndex = this.SelectedIndex;
                    if (selectedIndex == -1)
                    {
                        selectedIndex = 0;
                    }
                    int index = this.Items.IndexOf(lvi.Content);
                    if (selectedIndex < index)
                    {
                        this.SelectedItems.Clear();
                        for (int i = selectedIndex; i <= index; i++)
                        {
                            this.SelectedItems.Add(this.Items[i]);
                        }
                    }
                    else if (selectedIndex > index)
                    {
                        this.SelectedItems.Clear();
                        for (int i = index; i <= selectedIndex; i++)
                        {
                            this.SelectedItems.Add(this.Items[i]);
                        }
                    }
                    e.Handled = true;
                }
                else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    if (lvi.IsSelected == false)
                    {
                        this.SelectedItems.Add(lvi.Content);
                    }
                    else
                    {
                        this.SelectedItems.Remove(lvi.Content);
                    }
                    e.Handled = true;
                }
                else
                {
                    // Any other press lets the ListView select the item normally and also records
                    // the index, so release raises ListViewItemClicked unless a drag starts first.
                    _mouseDown = true;
                    _mouseDownPoint = e.GetPosition(this);
                    _mouseDownIndex = this.Items.IndexOf(lvi.Content);
                }
                if (this.ListViewItemLeftMouseButtonDown != null)
                {
                    this.ListViewItemLeftMouseButtonDown(this, lvi, e);
                }
            }
        }

        /// <summary>
        /// A drag starts once the pointer moves more than two pixels on either axis from the press
        /// point, both points measured relative to the list. For example, a press at (10,10) and a
        /// move to (13,10) gives a horizontal distance of 3. Clearing _mouseDown makes the event
        /// fire once per press and suppresses the deferred click on release. The live SelectedItems
        /// list is passed; this class does not call DoDragDrop itself.
        /// </summary>
        private void CustomListViewItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_mouseDown == true)
            {
                Point nowPoint = e.GetPosition(this);
                if (Math.Abs(_mouseDownPoint.X - nowPoint.X) > 2 || Math.Abs(_mouseDownPoint.Y - nowPoint.Y) > 2)
                {
                    _mouseDown = false;
                    if (this.ListViewItemDragStarting != null && this.SelectedItems.Count > 0)
                    {
                        this.ListViewItemDragStarting(this, this.SelectedItems);
                    }
                }
            }
        }

        private void CustomListViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// PreviewMouseRightButtonUp tunnels, so the list-level handler for the same event runs
        /// before this one.
        /// </summary>
        private void CustomListViewItem_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.ListViewItemRightMouseUp != null)
            {
                this.ListViewItemRightMouseUp(this, this.SelectedItems);
            }
        }

        private DispatcherTimer _scrollTimer = new DispatcherTimer();
        /// <summary>
        /// Index of the row the timer will scroll to on its next tick; set only while the timer is
        /// stopped, so at most one scroll is pending.
        /// </summary>
        private int _scrollIndex = -1;
        /// <summary>
        /// Asks subscribers whether the item accepts the drop and highlights it only when one of
        /// them sets allowDrop to true. Then it auto-scrolls: a pointer within 40 pixels of the
        /// list's top (header included) schedules the previous row, and one within 20 pixels of the
        /// bottom schedules the next. For example, with a list 300 high and the pointer at y 290,
        /// 300 - 290 = 10, so the next row is scrolled in after 150 ms. The first row never scrolls
        /// up and the last never scrolls down.
        /// </summary>
        private void CustomListViewItem_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            bool allowDrop = false;
            if (this.ListViewItemDragEnter != null)
            {
                this.ListViewItemDragEnter(this, (ListViewItem)sender, e, ref allowDrop);
            }
            if (allowDrop)
            {
                ((ListViewItem)sender).Tag = ListItemStatus.DragOver;
            }
            int index = this.Items.IndexOf(((ListViewItem)sender).Content);
            if (e.GetPosition(this).Y < 40 && index > 0)
            {
                if (_scrollTimer.IsEnabled == false)
                {
                    _scrollIndex = index - 1;
                    _scrollTimer.Start();
                }
            }
            else if (this.ActualHeight - e.GetPosition(this).Y < 20 && index < this.Items.Count - 1)
            {
                if (_scrollTimer.IsEnabled == false)
                {
                    _scrollIndex = index + 1;
                    _scrollTimer.Start();
                }
            }
        }

        /// <summary>
        /// Restores the focus-based status, which removes the red drop-target highlight set in
        /// DragEnter.
        /// </summary>
        private void CustomListViewItem_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            if (this.ListViewItemDragLeave != null)
            {
                this.ListViewItemDragLeave(this, e);
            }
            if (_hasFocus)
            {
                ((ListViewItem)sender).Tag = ListItemStatus.Active;
            }
            else
            {
                ((ListViewItem)sender).Tag = ListItemStatus.Deactive;
            }
        }

        /// <summary>
        /// The drop ends the drag over this item, so the highlight is cleared here as well as in
        /// DragLeave; handling of the dropped data happens elsewhere, for files in
        /// CustomListView_Drop.
        /// </summary>
        private void CustomListViewItem_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (_hasFocus)
            {
                ((ListViewItem)sender).Tag = ListItemStatus.Active;
            }
            else
            {
                ((ListViewItem)sender).Tag = ListItemStatus.Deactive;
            }
        }

        /// <summary>
        /// GotFocus bubbles, so focus landing on a control inside a row also makes that row the
        /// focused item.
        /// </summary>
        private void CustomListViewItem_GotFocus(object sender, RoutedEventArgs e)
        {
            _focusedItem = sender as ListViewItem;
        }

        /// <summary>
        /// New containers start as Deactive from the style, so this gives rows created while the
        /// list has focus the Active status. It also applies a pending focus request from
        /// SetSelectItem. The request is cleared on every container load, even when the list lacks
        /// focus and nothing was focused, so a request is dropped if the list is not focused when
        /// the first container loads.
        /// </summary>
        private void CustomListViewItem_Loaded(object sender, RoutedEventArgs e)
        {
            if (_hasFocus)
            {
                ((ListViewItem)sender).Tag = ListItemStatus.Active;
                if (_requireFocusItem != null)
                {
                    this.ScrollIntoView(_requireFocusItem);
                    ListBoxItem lbi = (ListBoxItem)this.ItemContainerGenerator.ContainerFromItem(_requireFocusItem);
                    if (lbi != null)
                    {
                        lbi.Focus();
                        _focusedItem = lbi;
                    }
                }
            }
            _requireFocusItem = null;
        }

        /// <summary>
        /// Handles only file drops. It walks up from the visual hit at the drop point to the
        /// enclosing ListViewItem; when the walk reaches the root without finding one, the item
        /// passed to FileDrop is null. The effects passed on are whatever earlier drag handlers set
        /// in the event args.
        /// </summary>
        private void CustomListView_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                HitTestResult result = VisualTreeHelper.HitTest(this, e.GetPosition(this));
                DependencyObject parent = result.VisualHit;
                while (parent != null)
                {
                    if (parent is ListViewItem)
                    {
                        break;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }
                if (this.FileDrop != null)
                {
                    string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                    List<string> fileList = new List<string>();
                    foreach (string file in files)
                    {
                        fileList.Add(file);
                    }
                    this.FileDrop(this, fileList, (ListViewItem)parent, e.Effects);
                }
            }
        }

        /// <summary>
        /// Only non-static headers get this handler, so only they can be sorted. Nothing happens
        /// while AllowSort is false.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_allowSort == false)
            {
                return;
            }
            ColumnData data = ((GridViewColumnHeader)sender).Tag as ColumnData;
            if (data != null)
            {
                // columnIndex counts visible, non-static columns up to the clicked one. For
                // example, with columns A hidden, B and C visible, clicking C gives index 1.
                int columnIndex = -1;
                // Stays false when the clicked header's data is no longer in the collection, in
                // which case neither the arrow nor the event changes.
                bool isSortSuccess = false;
                for (int i = 0; i < _columnDatas.Count; i++)
                {
                    if (_columnDatas[i].IsVisible == true && _columnDatas[i].IsStatic == false)
                    {
                        columnIndex++;
                        if (_columnDatas[i] == data)
                        {
                            isSortSuccess = true;
                            break;
                        }
                    }
                }
                if (isSortSuccess == true)
                {
                    // Clicking the column that already has the arrow flips its direction; clicking
                    // another column moves the arrow there and starts ascending.
                    if (columnIndex == _arrowColumnIndex)
                    {
                        _isArrowAscending = !_isArrowAscending;
                    }
                    else
                    {
                        _arrowColumnIndex = columnIndex;
                        _isArrowAscending = true;
                    }
                    this.UpdateHeaderArrow();
                    if (this.ColumnHeaderClicked != null)
                    {
                        this.ColumnHeaderClicked(this, data, _isArrowAscending);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a fresh menu on each right click with one checkable entry per column, hidden and
        /// static ones included, and an "_All" entry whose underscore marks the access key A. The
        /// menu is opened only when at least one column exists, and the event is marked handled so
        /// no other context menu opens.
        /// </summary>
        private void Header_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_isEnableHeaderMenu == false)
            {
                return;
            }
            ContextMenu menu = new ContextMenu();
            for (int i = 0; i < _columnDatas.Count; i++)
            {
                MenuItem menuItem = new MenuItem();
                menuItem.Header = _columnDatas[i].HeaderText;
                // The entry's Tag carries the ColumnData; the "_All" entry below uses a null Tag,
                // which headerMenuItem_Click reads as show all.
                menuItem.Tag = _columnDatas[i];
                menuItem.Click += new RoutedEventHandler(headerMenuItem_Click);
                if (_columnDatas[i].EnableHidden == false)
                {
                    menuItem.IsChecked = true;
                    menuItem.IsEnabled = false;
                }
                else
                {
                    menuItem.IsChecked = _columnDatas[i].IsVisible;
                }
                menu.Items.Add(menuItem);
            }
            if (menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
                MenuItem menuItem = new MenuItem();
                menuItem.Header = "_All";
                menuItem.Tag = null;
                menuItem.Click += new RoutedEventHandler(headerMenuItem_Click);
                menu.Items.Add(menuItem);
                menu.IsOpen = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// A column entry flips that column's visibility through the collection, matched by
        /// HeaderText, so other lists sharing the collection hear of it. "_All" makes every column
        /// visible and returns early when all were already visible. The view is then rebuilt, since
        /// hidden columns are removed from the GridView entirely.
        /// </summary>
        private void headerMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            ColumnData data = menuItem.Tag as ColumnData;
            if (data != null)
            {
                _columnDatas.SetHeaderVisible(this, data.HeaderText, !data.IsVisible);
            }
            else
            {
                if (_columnDatas.SetHeaderAllVisible(this, true) == false)
                {
                    return;
                }
            }
            this.UpdateView();
        }

        private bool _isColumnUpdating = false;
        /// <summary>
        /// Writes a user resize back into the shared column data. For example, when the user widens
        /// a column to 150 in list A, SetHeaderWidth stores 150 and raises HeaderWidthChanged; list
        /// B sets its matching column to 150, and B's own SizeChanged then calls SetHeaderWidth
        /// with 150, which is equal to the stored width, so no further event is raised.
        /// </summary>
        private void Header_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_isColumnUpdating == true)
            {
                return;
            }
            ColumnData data = ((GridViewColumnHeader)sender).Tag as ColumnData;
            if (data != null)
            {
                this._columnDatas.SetHeaderWidth(this, data.HeaderText, e.NewSize.Width);
            }
        }

        /// <summary>
        /// A release directly over the ScrollViewer itself, meaning empty space below the rows,
        /// clears the selection unless Ctrl or Shift is held. The type must match exactly, not a
        /// subclass.
        /// </summary>
        private void CustomListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dependencyObject = Mouse.DirectlyOver as DependencyObject;
            if (dependencyObject != null && dependencyObject.GetType() == typeof(ScrollViewer) &&
                (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control &&
                (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                this.SelectedItems.Clear();
                if (this.SelectStatusChanged != null)
                {
                    this.SelectStatusChanged(this, null);
                }
                this.Focus();
            }
            // Completes a press that did not turn into a drag: setting SelectedIndex leaves only
            // this item selected, then its container is focused and ListViewItemClicked is raised.
            // The container can be null if the row has been scrolled out and recycled, in which
            // case no click is raised.
            if (_mouseDown == true && _mouseDownIndex != -1)
            {
                this.SelectedIndex = _mouseDownIndex;
                ListViewItem lvi = (ListViewItem)this.ItemContainerGenerator.ContainerFromIndex(_mouseDownIndex);
                if (lvi != null)
                {
                    lvi.Focus();
                    if (this.ListViewItemClicked != null)
                    {
                        this.ListViewItemClicked(this, lvi, e);
                    }
                }
            }
            _mouseDown = false;
            _mouseDownIndex = -1;

            base.OnPreviewMouseLeftButtonUp(e);
        }

        /// <summary>
        /// A right release over empty space clears the selection and reports null items. Over a
        /// Border within the first column header's height from the list's top, it opens the header
        /// menu, which covers parts of the header that have no handler of their own, such as static
        /// column headers.
        /// </summary>
        private void CustomListView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject dependencyObject = Mouse.DirectlyOver as DependencyObject;
            if (dependencyObject != null)
            {
                if (dependencyObject.GetType() == typeof(ScrollViewer))
                {
                    this.SelectedItems.Clear();
                    if (this.ListViewItemRightMouseUp != null)
                    {
                        this.ListViewItemRightMouseUp(this, null);
                    }
                }
                else if (dependencyObject.GetType() == typeof(Border))
                {
                    GridView gridView = this.View as GridView;
                    if (gridView != null && gridView.Columns.Count > 0)
                    {
                        GridViewColumnHeader headerItem = gridView.Columns[0].Header as GridViewColumnHeader;
                        if (headerItem != null)
                        {
                            if (headerItem.ActualHeight >= Mouse.GetPosition(this).Y)
                            {
                                this.Header_MouseRightButtonDown(sender, e);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bounds are checked again because items may change during the 150 ms delay; the timer
        /// always stops, so each DragEnter schedules at most one scroll.
        /// </summary>
        private void _scrollTimer_Tick(object sender, EventArgs e)
        {
            if (_scrollIndex >= 0 && _scrollIndex < this.Items.Count)
            {
                this.ScrollIntoView(this.Items[_scrollIndex]);
            }
            _scrollTimer.Stop();
        }

        /// <summary>
        /// Applies width changes made by other lists that share the collection; this list's own
        /// resizes are already on screen, so they are skipped. Columns are matched by HeaderText,
        /// and a column hidden here has no GridViewColumn, so nothing changes for it.
        /// </summary>
        private void _columnDatas_HeaderWidthChanged(CustomListView sender, ColumnData data)
        {
            if (sender != this)
            {
                GridView gridView = this.View as GridView;
                if (gridView != null)
                {
                    foreach (GridViewColumn item in gridView.Columns)
                    {
                        GridViewColumnHeader header = item.Header as GridViewColumnHeader;
                        if (header != null)
                        {
                            ColumnData headerData = header.Tag as ColumnData;
                            if (headerData.HeaderText == data.HeaderText)
                            {
                                item.Width = data.HeaderWidth;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visibility changes from any list, this one included, rebuild the columns, because hidden
        /// columns are left out of the GridView.
        /// </summary>
        private void _columnDatas_HeadeVisibleChanged(CustomListView sender, ColumnData data)
        {
            this.UpdateView();
        }

        /// <summary>
        /// Covers focus leaving because the main window was deactivated, such as when switching to
        /// another application; loss of focus to another control inside the application is handled
        /// in CustomListView_LostFocus. Application.Current.MainWindow must be set for this check.
        /// </summary>
        private void CustomListView_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == false && Application.Current.MainWindow.IsActive == false)
            {
                _hasFocus = false;
                this.SetActiveStatus(false);
                if (this.Leave != null)
                {
                    this.Leave(this, null);
                }
            }
        }

        /// <summary>
        /// Runs before focus arrives and acts only when focus is entering from outside. It marks
        /// existing rows Active, picks the selected item's container when no focused item is known
        /// and focuses it only when exactly one item is selected, then sets the flag that
        /// CustomListView_GotFocus consumes.
        /// </summary>
        private void CustomListView_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (this.IsKeyboardFocusWithin == false && _hasFocus == false)
            {
                this.SetActiveStatus(true);
                if (_focusedItem == null && this.SelectedItem != null)
                {
                    _focusedItem = (ListBoxItem)this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem);
                    if (_focusedItem != null && this.SelectedItems.Count == 1)
                    {
                        _focusedItem.Focus();
                    }
                }
                _hasFocus = true;
                _requireFocusing = true;
            }
        }

        /// <summary>
        /// Runs the focus-entry work once after PreviewGotKeyboardFocus set the flag. It turns the
        /// input method editor off, moves focus to the last focused row, and re-adds the selection
        /// snapshot taken before that move, so the selection that existed before focus arrived is
        /// put back. Enter and then SelectStatusChanged are raised.
        /// </summary>
        private void CustomListView_GotFocus(object sender, RoutedEventArgs e)
        {
            if (_requireFocusing == true)
            {
                System.Windows.Input.InputMethod.Current.ImeState = System.Windows.Input.InputMethodState.Off;
                List<object> items = new List<object>();
                foreach (object item in this.SelectedItems)
                {
                    items.Add(item);
                }
                if (_focusedItem != null)
                {
                    _focusedItem.Focus();
                }
                foreach (object item in items)
                {
                    this.SelectedItems.Add(item);
                }
                _requireFocusing = false;
                if (this.Enter != null)
                {
                    this.Enter(this, null);
                }
                if (this.SelectStatusChanged != null)
                {
                    this.SelectStatusChanged(this, this.SelectedItems);
                }
            }
        }

        /// <summary>
        /// LostFocus also bubbles up from rows and inner controls, so the list counts as left only
        /// when keyboard focus is no longer anywhere inside it.
        /// </summary>
        private void CustomListView_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.IsKeyboardFocusWithin == false)
            {
                _hasFocus = false;
                this.SetActiveStatus(false);
                if (this.Leave != null)
                {
                    this.Leave(this, null);
                }
            }
        }

        /// <summary>
        /// Subscribers are notified of selection changes only while the list has focus. Clearing
        /// _focusedItem when nothing is selected outside multi-select mode lets the next focus
        /// entry pick a container from SelectedItem instead of a stale row.
        /// </summary>
        private void CustomListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.SelectStatusChanged != null && _hasFocus == true)
            {
                this.SelectStatusChanged(this, this.SelectedItems);
            }
            if (this.SelectedItem == null && _multiSelectMode == false)
            {
                _focusedItem = null;
            }
        }

        /// <summary>
        /// In multi-select mode, plain Up and Down move only the focus, leaving the selection
        /// intact; Space-style toggling is done through SetMultiSelectItem. The selection is
        /// snapshotted, the neighbor row is scrolled in and UpdateLayout forces its container to be
        /// generated so ContainerFromIndex can find it. Focusing a row may change the selection, so
        /// an unselected row is deselected again and the snapshot is re-added. Marking the key
        /// handled keeps the ListView's own arrow navigation from replacing the selection.
        /// </summary>
        private void CustomListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_multiSelectMode == true && e.Key == Key.Up && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (_focusedItem != null)
                {
                    int index = this.Items.IndexOf(_focusedItem.Content);
                    // At the first row the key is not handled, so the ListView's default Up
                    // behavior applies.
                    if (index > 0)
                    {
                        List<object> selectedItems = new List<object>();
                        foreach (object item in this.SelectedItems)
                        {
                            selectedItems.Add(item);
                        }
                        this.ScrollIntoView(this.Items[index - 1]);
                        this.UpdateLayout();
                        ListViewItem nextItem = (ListViewItem)this.ItemContainerGenerator.ContainerFromIndex(index - 1);
                        if (nextItem != null)
                        {
                            _focusedItem = nextItem;
                        }
                        if (_focusedItem.IsSelected == false)
                        {
                            _focusedItem.Focus();
                            _focusedItem.IsSelected = false;
                        }
                        else
                        {
                            _focusedItem.Focus();
                        }
                        this.ScrollIntoView(_focusedItem);
                        foreach (object o in selectedItems)
                        {
                            this.SelectedItems.Add(o);
                        }
                        e.Handled = true;
                    }
                }
            }
            else if (_multiSelectMode == true && e.Key == Key.Down && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (_focusedItem != null)
                {
                    int index = this.Items.IndexOf(_focusedItem.Content);
                    // IndexOf returns -1 when the focused row's content is no longer in Items, so
                    // the lower bound check keeps Down from jumping to row 0. For example, with 10
                    // items and focus on row 3, focus moves to row 4; on row 9 the key falls
                    // through to the default behavior.
                    if (index < this.Items.Count - 1 && index >= 0)
                    {
                        List<object> selectedItems = new List<object>();
                        foreach (object item in this.SelectedItems)
                        {
                            selectedItems.Add(item);
                        }
                        this.ScrollIntoView(this.Items[index + 1]);
                        this.UpdateLayout();
                        ListViewItem nextItem = (ListViewItem)this.ItemContainerGenerator.ContainerFromIndex(index + 1);
                        if (nextItem != null)
                        {
                            _focusedItem = nextItem;
                        }
                        if (_focusedItem.IsSelected == false)
                        {
                            _focusedItem.Focus();
                            _focusedItem.IsSelected = false;
                        }
                        else
                        {
                            _focusedItem.Focus();
                        }
                        this.ScrollIntoView(_focusedItem);
                        foreach (object o in selectedItems)
                        {
                            this.SelectedItems.Add(o);
                        }
                        e.Handled = true;
                    }
                }
            }

            else if (_multiSelectMode == true && e.Key == Key.Escape)
            {
                _multiSelectMode = false;
                if (_focusedItem != null)
                {
                    this.ScrollIntoView(_focusedItem);
                    _focusedItem.IsSelected = true;
                    _focusedItem.Focus();
                }
            }

            base.OnPreviewKeyDown(e);
        }
    }
}
