/*
 * Shows the entries of one directory as FileDataModel rows in a CustomListView and runs file
 * operations on them through the Shell and Utility helpers: open, create, copy, move, delete,
 * rename, clipboard and drag-and-drop. Two nested static classes build the shared column
 * definitions. One is a four-column detail layout whose width and visibility changes are written
 * back to static fields. The other is a single column for multi-column mode, where lists form a
 * chain through ParentList and ChildList. Every directory read goes through UpdateRoot, which
 * sorts, filters by extension, refreshes the header, re-arms the FileSystemWatcher and raises
 * RootChanged. Watcher events are debounced by a 500 ms DispatcherTimer into Update, and
 * operations that change the directory pause the watcher and resume it with SetWatcher afterward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

using WpfLibrary.Models;
using WpfLibrary.Converters;
using WpfLibrary.Components;

namespace WpfLibrary.CustomControls
{

    #region FileListViewクラス

    /// <summary>
    /// ファイルリストビュー
    /// </summary>
    public class FileListView : CustomListView
    {
        /// <summary>
        /// Column definitions shared by every list built without multi-column mode. ColumnDatas is
        /// one static collection, so all such lists use the same column objects. The two handlers
        /// copy user resizes and hide/show changes back into the static fields, so a later
        /// UpdateColumnDatas rebuild keeps them.
        /// </summary>
        public static class FilerConfig
        {
            /// <summary>
            /// The collection the default constructor assigns, and the one the bool constructor
            /// assigns when isMulticolumn is false.
            /// </summary>
            public static ColumnDataCollection ColumnDatas = new ColumnDataCollection();

            /// <summary>
            /// Header texts also act as column identifiers: the width and visibility handlers and
            /// FileListView_ColumnHeaderClicked all match on them. Changing a text field only
            /// reaches the columns after UpdateColumnDatas rebuilds them; until then, matching
            /// against the new text misses the old column.
            /// </summary>
            public static string NameHeaderText = "Name";
            public static string SizeHeaderText = "Size";
            public static string TypeHeaderText = "Type";
            public static string DateHeaderText = "Date Modified";

            /// <summary>
            /// Starting widths read by UpdateColumnDatas; HeaderWidthChanged overwrites them with
            /// the user's resized widths.
            /// </summary>
            public static double NameHeaderWidth = 120.0;
            public static double SizeHeaderWidth = 120.0;
            public static double TypeHeaderWidth = 120.0;
            public static double DateHeaderWidth = 120.0;

            /// <summary>
            /// Only Size, Type and Date have visibility flags, because the Name column is always
            /// built visible and with EnableHidden false.
            /// </summary>
            public static bool SizeHeaderVisible = true;
            public static bool TypeHeaderVisible = true;
            public static bool DateHeaderVisible = true;

            /// <summary>
            /// Runs once, on the first access to FilerConfig, for example when the first list takes
            /// FilerConfig.ColumnDatas. It attaches the change handlers and builds the initial four
            /// columns.
            /// </summary>
            static FilerConfig()
            {
                FilerConfig.ColumnDatas.HeaderWidthChanged += new CustomListView.ColumnDataCollection.ColumnDataChangedHandler(ColumnDatas_HeaderWidthChanged);
                FilerConfig.ColumnDatas.HeadeVisibleChanged += new CustomListView.ColumnDataCollection.ColumnDataChangedHandler(ColumnDatas_HeadeVisibleChanged);
                UpdateColumnDatas();
            }

            /// <summary>
            /// A null data resets all three hideable columns to visible. Otherwise the column is
            /// found by its header text, and an unmatched text (Name included) changes nothing.
            /// </summary>
            static void ColumnDatas_HeadeVisibleChanged(CustomListView sender, CustomListView.ColumnData data)
            {
                if (data == null) {
                    FilerConfig.SizeHeaderVisible = true;
                    FilerConfig.TypeHeaderVisible = true;
                    FilerConfig.DateHeaderVisible = true;
                } else if (data.HeaderText == FilerConfig.SizeHeaderText) {
                    FilerConfig.SizeHeaderVisible = data.IsVisible;
                } else if (data.HeaderText == FilerConfig.TypeHeaderText) {
                    FilerConfig.TypeHeaderVisible = data.IsVisible;
                } else if (data.HeaderText == FilerConfig.DateHeaderText) {
                    FilerConfig.DateHeaderVisible = data.IsVisible;
                }
            }

            /// <summary>
            /// Finds the column by header text in the same way as the visibility handler, but
            /// covers all four columns, including Name.
            /// </summary>
            static void ColumnDatas_HeaderWidthChanged(CustomListView sender, CustomListView.ColumnData data)
            {
                if (data.HeaderText == FilerConfig.NameHeaderText) {
                    FilerConfig.NameHeaderWidth = data.HeaderWidth;
                } else if (data.HeaderText == FilerConfig.SizeHeaderText) {
                    FilerConfig.SizeHeaderWidth = data.HeaderWidth;
                } else if (data.HeaderText == FilerConfig.TypeHeaderText) {
                    FilerConfig.TypeHeaderWidth = data.HeaderWidth;
                } else if (data.HeaderText == FilerConfig.DateHeaderText) {
                    FilerConfig.DateHeaderWidth = data.HeaderWidth;
                }
            }

            /// <summary>
            /// Rebuilds the four columns in the fixed order Name, Size, Type, Date from the current
            /// static text, width and visibility values. After changing a text or width field
            /// directly, call this; nothing else in this class pushes such changes into
            /// ColumnDatas.
            /// </summary>
            public static void UpdateColumnDatas()
            {
                FilerConfig.ColumnDatas.Clear();

                CustomListView.ColumnData data;
                data = new CustomListView.ColumnData();
                data.HeaderText = FilerConfig.NameHeaderText;
                // Name is left-aligned and built with EnableHidden false, so it stays in every
                // layout.
                data.HeaderAlignment = System.Windows.HorizontalAlignment.Left;
                data.HeaderWidth = FilerConfig.NameHeaderWidth;
                data.EnableHidden = false;
                data.IsVisible = true;
                data.Template = GetNameTemplete();
                FilerConfig.ColumnDatas.Add(data);

                data = new CustomListView.ColumnData();
                data.HeaderText = FilerConfig.SizeHeaderText;
                // Right alignment matches the Size cell template, which right-aligns its text.
                data.HeaderAlignment = System.Windows.HorizontalAlignment.Right;
                data.HeaderWidth = FilerConfig.SizeHeaderWidth;
                data.EnableHidden = true;
                data.IsVisible = FilerConfig.SizeHeaderVisible;
                data.Template = GetSizeTemplete();
                FilerConfig.ColumnDatas.Add(data);

                data = new CustomListView.ColumnData();
                data.HeaderText = FilerConfig.TypeHeaderText;
                data.HeaderAlignment = System.Windows.HorizontalAlignment.Left;
                data.HeaderWidth = FilerConfig.TypeHeaderWidth;
                data.EnableHidden = true;
                data.IsVisible = FilerConfig.TypeHeaderVisible;
                data.Template = GetTypeTemplete();
                FilerConfig.ColumnDatas.Add(data);

                data = new CustomListView.ColumnData();
                data.HeaderText = FilerConfig.DateHeaderText;
                data.HeaderAlignment = System.Windows.HorizontalAlignment.Left;
                data.HeaderWidth = FilerConfig.DateHeaderWidth;
                data.EnableHidden = true;
                data.IsVisible = FilerConfig.DateHeaderVisible;
                data.Template = GetDateTemplete();
                FilerConfig.ColumnDatas.Add(data);
            }

            /// <summary>
            /// Builds the Name cell as a horizontal StackPanel. The first child is a 16x16 Image
            /// whose source comes from binding the whole Model through IconConverter. The second is
            /// the DisplayName text, colored by FileColorConverter from the same Model, with a
            /// 2-unit left margin. The bindings resolve against each row's FileDataModel.
            /// </summary>
            private static DataTemplate GetNameTemplete()
            {
                FrameworkElementFactory iconFactory = new FrameworkElementFactory(typeof(Image));
                var iconBinder = new Binding("Model");
                iconBinder.Converter = new IconConverter();
                iconFactory.SetBinding(Image.SourceProperty, iconBinder);
                iconFactory.SetValue(Image.WidthProperty, 16.0);
                iconFactory.SetValue(Image.HeightProperty, 16.0);

                FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
                textFactory.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));

                var colorBinder = new Binding("Model");
                colorBinder.Converter = new FileColorConverter();
                textFactory.SetBinding(TextBlock.ForegroundProperty, colorBinder);
                // WordEllipsis cuts the text at a word boundary and adds an ellipsis when the
                // column is narrower than the name.
                textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                textFactory.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

                FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
                stackPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
                stackPanelFactory.AppendChild(iconFactory);
                stackPanelFactory.AppendChild(textFactory);

                DataTemplate template = new DataTemplate();
                template.VisualTree = stackPanelFactory;
                template.DataType = typeof(FileDataModel);
                return template;
            }

            /// <summary>
            /// Size cell: FileSize goes through SizeConverter and is drawn in black, right-aligned,
            /// so values line up at the column's right edge.
            /// </summary>
            private static DataTemplate GetSizeTemplete()
            {
                FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
                var sizeBinder = new Binding("FileSize");
                sizeBinder.Converter = new SizeConverter();
                textFactory.SetBinding(TextBlock.TextProperty, sizeBinder);

                textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.Black));
                textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                // Without Stretch the TextBlock would size itself to its text, leaving
                // TextAlignment.Right nothing to align within.
                textFactory.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                textFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);

                DataTemplate template = new DataTemplate();
                template.VisualTree = textFactory;
                template.DataType = typeof(FileDataModel);
                return template;
            }

            /// <summary>
            /// Type cell shows TypeName as is, with no converter.
            /// </summary>
            private static DataTemplate GetTypeTemplete()
            {
                FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
                textFactory.SetBinding(TextBlock.TextProperty, new Binding("TypeName"));
                textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.Black));
                textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);

                DataTemplate template = new DataTemplate();
                template.VisualTree = textFactory;
                template.DataType = typeof(FileDataModel);
                return template;
            }

            /// <summary>
            /// Date cell: FileDate is formatted by DateConverter.
            /// </summary>
            private static DataTemplate GetDateTemplete()
            {
                FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
                var dateBinder = new Binding("FileDate");
                dateBinder.Converter = new DateConverter();
                textFactory.SetBinding(TextBlock.TextProperty, dateBinder);

                textFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Colors.Black));
                textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);

                DataTemplate template = new DataTemplate();
                template.VisualTree = textFactory;
                template.DataType = typeof(FileDataModel);
                return template;
            }
        }

        /// <summary>
        /// Definition of the single column used by multi-column lists. It has no text, width or
        /// visibility fields: UpdateHeader writes each list's header content, and
        /// FileListView_SizeChanged sets the column width to the list width.
        /// </summary>
        public static class MultiColumnConfig
        {
            public static ColumnDataCollection ColumnDatas = new ColumnDataCollection();

            static MultiColumnConfig()
            {
                UpdateColumnDatas();
            }

            /// <summary>
            /// Builds one static, non-hideable column with a centered header; UpdateHeader later
            /// puts the directory's display name in that header.
            /// </summary>
            public static void UpdateColumnDatas()
            {
                MultiColumnConfig.ColumnDatas.Clear();

                CustomListView.ColumnData data;
                data = new CustomListView.ColumnData();
                data.HeaderAlignment = System.Windows.HorizontalAlignment.Center;
                data.EnableHidden = false;
                data.IsVisible = true;
                data.IsStatic = true;
                data.Template = GetNameTemplete();
                MultiColumnConfig.ColumnDatas.Add(data);
            }

            /// <summary>
            /// Produces the same icon-plus-name cell as FilerConfig's name column, as a separate
            /// DataTemplate instance owned by this collection.
            /// </summary>
            private static DataTemplate GetNameTemplete()
            {
                FrameworkElementFactory iconFactory = new FrameworkElementFactory(typeof(Image));
                var iconBinder = new Binding("Model");
                iconBinder.Converter = new IconConverter();
                iconFactory.SetBinding(Image.SourceProperty, iconBinder);
                iconFactory.SetValue(Image.WidthProperty, 16.0);
                iconFactory.SetValue(Image.HeightProperty, 16.0);

                FrameworkElementFactory textFactory = new FrameworkElementFactory(typeof(TextBlock));
                textFactory.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));

                var colorBinder = new Binding("Model");
                colorBinder.Converter = new FileColorConverter();
                textFactory.SetBinding(TextBlock.ForegroundProperty, colorBinder);
                textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
                textFactory.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

                FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
                stackPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
                stackPanelFactory.AppendChild(iconFactory);
                stackPanelFactory.AppendChild(textFactory);

                DataTemplate template = new DataTemplate();
                template.VisualTree = stackPanelFactory;
                template.DataType = typeof(FileDataModel);
                return template;
            }
        }

        /// <summary>
        /// Raised with the new root path. Also raised with an empty string when UpdateRoot finds
        /// that the directory no longer exists. When the Root setter succeeds it fires twice: once
        /// inside UpdateRoot and once in the setter itself.
        /// </summary>
        public delegate void RootChangedHandler(object sender, string root);
        public event RootChangedHandler RootChanged = null;

        /// <summary>
        /// Raised with the full path of a double-clicked item when the double-click did not move
        /// into a directory.
        /// </summary>
        public delegate void FileDoubleClickedHandler(object sender, string filename);
        public event FileDoubleClickedHandler FileDoubleClicked = null;

        /// <summary>
        /// Raised with null event args when a right mouse button release hits no items; the list
        /// takes focus first.
        /// </summary>
        public event MouseButtonEventHandler MouseRightButtonUpWithNoSelection = null;

        /// <summary>
        /// Ascending and descending are separate keys. FileListView_ColumnHeaderClicked turns a
        /// header text plus a direction into one of these values.
        /// </summary>
        public enum FileSortKey
        {
            Name,
            Size,
            Type,
            Date,
            NameDescending,
            SizeDescending,
            TypeDescending,
            DateDescending
        }

        #region メンバ変数

        /// <summary>
        /// The exact instance given to ItemsSource in the constructors. It is always refilled in
        /// place with Clear and Add, never reassigned, because reassigning the field would not
        /// change what the list displays.
        /// </summary>
        private FileDataModelCollection _models;

        /// <summary>
        /// Watches only _root, not its subdirectories. Operations that change the directory pause
        /// it by clearing EnableRaisingEvents and resume it with SetWatcher, so their own changes
        /// don't queue a second reload.
        /// </summary>
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Debounce timer: every event that needs a reload restarts it, so a burst of events
        /// produces one Update 500 ms after the last one.
        /// </summary>
        private DispatcherTimer _watcherTimer;

        /// <summary>
        /// Drag hover state: the directory under the cursor during a drag, and a 1-second timer
        /// that opens it if the cursor stays there.
        /// </summary>
        DispatcherTimer _dragOpenTimer;
        FileDataModel _dragOpenModel;

        /// <summary>
        /// Set by create, delete and rename events and cleared by _watcherTimer_Tick after Update.
        /// While it is true, _watcher_Changed skips its filtering and only restarts the debounce
        /// timer.
        /// </summary>
        private bool _requireUpdate;

        /// <summary>
        /// Letters typed with Shift held, accumulated for incremental search; cleared by any key
        /// that does not qualify.
        /// </summary>
        private string _incrementalWord = string.Empty;

        #endregion

        #region プロパティ

        /// <summary>
        /// 現在のファイルパス
        /// </summary>
        public string Root {
            get { return _root; }
            set {
                // The comparison is ordinal and case-sensitive, so setting the current root again
                // does nothing. Use Update to re-read the same directory.
                if (_root != value) {
                    // Any change of root leaves multi-select mode.
                    MultiSelectMode = false;

                    // A path that does not exist is never stored. If the list was valid,
                    // IsValidRoot false clears _root, the items and the header. If it was already
                    // invalid, nothing changes.
                    if (Directory.Exists(value)) {
                        _root = value;
                        // IsValidRoot is set before UpdateRoot, so the control is enabled when the
                        // new contents arrive.
                        this.IsValidRoot = true;
                        UpdateRoot();
                        if (RootChanged != null) {
                            RootChanged(this, _root);
                        }
                    } else {
                        this.IsValidRoot = false;
                    }

                    // The child list showed a folder of the old root, so it is cleared. This is
                    // skipped while _cloning, so GoParent can reload the head list without wiping
                    // the child it has just filled by cloning.
                    if (_childList != null && (!_cloning)) {
                        _childList.IsValidRoot = false;
                    }
                }
            }
        }
        private string _root = string.Empty;


        /// <summary>
        /// 絞込検索用マスク文字列
        /// </summary>
        public string Mask {
            get { return _mask; }
            set {
                // Normalises the filter for Shell.GetFileData: "" becomes "*.*", "txt" becomes
                // "*.txt", "*" becomes "*.*", and "*.cs" stays as it is. A null value throws,
                // because StartsWith is called on it.
                if (value == string.Empty) {
                    value = "*.*";
                } else if (!value.StartsWith("*.")) {
                    value = "*." + value;
                }

                // Reloads only when the normalised mask actually differs.
                if (_mask != value) {
                    _mask = value;
                    UpdateRoot();
                }
            }
        }
        private string _mask = "*.*";


        /// <summary>
        /// 表示する拡張子
        /// </summary>
        public List<string> ValidExtentions {
            get { return _validExtentions; }
            set {
                // Reloads on every assignment, even of the same list. Entries are compared with
                // Path.GetExtension(...).ToLower(), so they must be lowercase and include the dot,
                // such as ".txt". Directories always pass. Changing the returned list in place
                // does not trigger a reload.
                _validExtentions = value;
                UpdateRoot();
            }
        }
        private List<string> _validExtentions = new List<string>();


        /// <summary>
        /// 除外する属性
        /// </summary>
        public FileAttributes IgnoreAttributes {
            get { return _ignoreAttributes; }
            set {
                // Passed to Shell.GetFileData on every reload. Its Hidden bit also decides whether
                // _watcher_Changed ignores changes to entries that are hidden.
                if (_ignoreAttributes != value) {
                    _ignoreAttributes = value;
                    UpdateRoot();
                }
            }
        }
        private FileAttributes _ignoreAttributes = FileAttributes.Hidden | FileAttributes.System;


        /// <summary>
        /// ファイル情報のソートキー
        /// </summary>
        public FileSortKey SortKey {
            get { return _sortKey; }
            set {
                if (_sortKey != value) {
                	// Re-sorts the models already loaded, without reading the disk. Sort clears
                	// and refills _models, so the selection is backed up first and restored
                	// afterward.
                	BackupSelectedItems();

                    _sortKey = value;
                    Sort();

                    RestoreSelectedItems();
                }
            }
        }
        private FileSortKey _sortKey = FileSortKey.Name;


        /// <summary>
        /// リストが複数並んだものかどうか
        /// </summary>
        public bool IsMultiColumn {
            // Fixed by the bool constructor; the default constructor leaves it false.
            get { return _isMultiColumn; }
        }
        private bool _isMultiColumn = false;


        /// <summary>
        /// 有効なパスかどうか
        /// </summary>
        public bool IsValidRoot {
            get { return _isValidRoot; }
            set {
                // Setting false clears _root, stops the watcher, empties the list, disables the
                // control and blanks the header. It also cascades to the child list, so the whole
                // chain below is cleared. Setting true only re-enables the control; callers load
                // contents themselves.
                if (_isValidRoot != value) {
                    _isValidRoot = value;
                    if (_isValidRoot) {
                        this.IsEnabled = true;
                    } else {
                        _root = string.Empty;
                        _watcher.EnableRaisingEvents = false;
                        _models.Clear();
                        this.IsEnabled = false;

                        if (_childList != null) {
                            _childList.IsValidRoot = false;
                        }

                        UpdateHeader();
                    }
                }
            }
        }
        private bool _isValidRoot = false;


        /// <summary>
        /// 親リスト
        /// </summary>
        public FileListView ParentList {
            // A plain link: the setter does not update the other list's ChildList, so whoever
            // builds the chain sets both sides. GoChild and GoParent walk these links.
            get { return _parentList; }
            set { _parentList = value; }
        }
        private FileListView _parentList = null;


        /// <summary>
        /// 子リスト
        /// </summary>
        public FileListView ChildList {
            // Counterpart of ParentList; null marks the last list in a multi-column chain.
            get { return _childList; }
            set { _childList = value; }
        }
        private FileListView _childList = null;


        /// <summary>
        /// 現在選択しているモデル
        /// </summary>
        public FileDataModel SelectedModel {
            // The first entry of SelectedItems. Null when nothing is selected or when that entry
            // is not a FileDataModel.
            get {
                if (this.SelectedItems.Count != 0) {
                    return (this.SelectedItems[0] as FileDataModel);
                }
                return null;
            }
        }

        public FileDataModelCollection SelectedModels {
            get { 
                // Builds a new collection on each read and skips selected items that are not
                // FileDataModel.
                FileDataModelCollection models = new FileDataModelCollection();
                foreach (object item in this.SelectedItems) {
                    FileDataModel model = item as FileDataModel;
                    if (model != null) {
                        models.Add(model);
                    }
                }
                return models;
            }
        }

        /// <summary>
        /// 現在フォーカスがあたっているファイル
        /// </summary>
        public string FocusedFile {
            get {
                // Returns the focused container's path. If the focused container holds something
                // other than a model, it returns an empty string. If no container has focus, it
                // falls back to SelectedFile.
                if(FocusedItem != null){
                    FileDataModel model = FocusedItem.Content as FileDataModel;
                    if (model != null) {
                        return model.Filename;
                    }
                    return string.Empty;

                }
                return SelectedFile;
            }
        }

        /// <summary>
        /// 現在選択しているファイル
        /// </summary>
        public string SelectedFile {
            get {
                if (SelectedModel != null) {
                    return SelectedModel.Filename;
                }
                return string.Empty;
            }
        }

        
        /// <summary>
        /// 現在選択しているファイル
        /// </summary>
        public List<string> SelectedFiles {
            get { 
                // A fresh list of full paths on each read, in SelectedItems order.
                List<string> filenames = new List<string>();
                foreach (object item in this.SelectedItems) {
                    FileDataModel model = item as FileDataModel;
                    if (model != null) {
                        filenames.Add(model.Filename);
                    }
                }
                return filenames;
            }
        }
        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FileListView()
        {
            // Same setup as the bool constructor with false, except that IsEnableHeaderMenu is
            // left as is and KeyUp and SelectionChanged are not subscribed.
            this.ColumnDatas = FileListView.FilerConfig.ColumnDatas;

            _models = new FileDataModelCollection();
            this.ItemsSource = _models;

            // Created with an empty path and events off. SetWatcher assigns Path and enables
            // events once a valid root exists.
            _watcher = new FileSystemWatcher();
            _watcherTimer = new DispatcherTimer();
            _watcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            _watcherTimer.Tick += new EventHandler(_watcherTimer_Tick);
            _watcher.Path = string.Empty;
            _watcher.Filter = string.Empty;
            _watcher.IncludeSubdirectories = false;
            // Attributes is included so a change that makes an entry hidden reaches
            // _watcher_Changed, which then ignores it when Hidden items are excluded.
            _watcher.NotifyFilter = NotifyFilters.FileName
                                  | NotifyFilters.DirectoryName
                                  | NotifyFilters.Attributes
                                  | NotifyFilters.Size
                                  | NotifyFilters.LastWrite;
            // Changed, Created and Deleted share one handler. Renamed has its own because it
            // always forces a full reload.
            _watcher.Changed += new FileSystemEventHandler(_watcher_Changed);
            _watcher.Created += new FileSystemEventHandler(_watcher_Changed);
            _watcher.Deleted += new FileSystemEventHandler(_watcher_Changed);
            _watcher.Renamed += new RenamedEventHandler(_watcher_Renamed);
            
            // One-shot hover delay before a dragged-over directory is opened; _dragOpenTimer_Tick
            // stops it after each run.
            _dragOpenTimer = new DispatcherTimer();
            _dragOpenTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _dragOpenTimer.Tick += new EventHandler(_dragOpenTimer_Tick);

            // These CustomListView events carry the clicks, drags, drops and header clicks handled
            // in the event region below.
            ColumnHeaderClicked += new ColumnDataHandler(FileListView_ColumnHeaderClicked);
            ListViewItemDoubleClicked += new ListViewItemHandler(FileListView_ListViewItemDoubleClicked);
            ListViewItemDragStarting += new ListViewItemsHandler(FileListView_ListViewItemDragStarting);
            ListViewItemDragEnter += new DragEnterHandler(FileListView_ListViewItemDragEnter);
            ListViewItemRightMouseUp += new ListViewItemsHandler(FileListView_ListViewItemRightMouseUp);
            ListViewItemClicked += new ListViewItemHandler(FileListView_ListViewItemClicked);
            this.DragEnter += new DragEventHandler(FileListView_DragEnter);
            this.DragLeave += new DragEventHandler(FileListView_DragLeave);
            this.PreviewKeyDown += new KeyEventHandler(FileListView_PreviewKeyDown);
            FileDrop += new FileDropHandler(FileListView_FileDrop);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="isMulticolumn"></param>
        public FileListView(bool isMulticolumn)
        {
            // Multi-column lists start disabled until they get a valid root. Their only column is
            // resized to the list width on every size change, and the horizontal scrollbar is
            // turned off.
            _isMultiColumn = isMulticolumn;

            this.IsEnableHeaderMenu = false;

            if (isMulticolumn) {
                this.ColumnDatas = FileListView.MultiColumnConfig.ColumnDatas;
                this.IsEnabled = false;
                this.SizeChanged += new SizeChangedEventHandler(FileListView_SizeChanged);

                // This local Style has no BasedOn, so it replaces any implicit CustomListView
                // style that would otherwise apply.
                var style = new Style();
                style.TargetType = typeof(CustomListView);
                var setter = new Setter();
                setter.Property = ScrollViewer.HorizontalScrollBarVisibilityProperty;
                setter.Value = ScrollBarVisibility.Disabled;
                style.Setters.Add(setter);
                this.Style = style;
            } else {
                this.ColumnDatas = FileListView.FilerConfig.ColumnDatas;
            }

            _models = new FileDataModelCollection();
            this.ItemsSource = _models;

            _watcher = new FileSystemWatcher();
            _watcherTimer = new DispatcherTimer();
            _watcherTimer.Interval = TimeSpan.FromMilliseconds(500);
            _watcherTimer.Tick += new EventHandler(_watcherTimer_Tick);
            _watcher.Path = string.Empty;
            _watcher.Filter = string.Empty;
            _watcher.IncludeSubdirectories = false;
            _watcher.NotifyFilter = NotifyFilters.FileName
                                  | NotifyFilters.DirectoryName
                                  | NotifyFilters.Attributes
                                  | NotifyFilters.Size
                                  | NotifyFilters.LastWrite;
            _watcher.Changed += new FileSystemEventHandler(_watcher_Changed);
            _watcher.Created += new FileSystemEventHandler(_watcher_Changed);
            _watcher.Deleted += new FileSystemEventHandler(_watcher_Changed);
            _watcher.Renamed += new RenamedEventHandler(_watcher_Renamed);

            _dragOpenTimer = new DispatcherTimer();
            _dragOpenTimer.Interval = TimeSpan.FromMilliseconds(1000);
            _dragOpenTimer.Tick += new EventHandler(_dragOpenTimer_Tick);

            ColumnHeaderClicked += new ColumnDataHandler(FileListView_ColumnHeaderClicked);
            ListViewItemDoubleClicked += new ListViewItemHandler(FileListView_ListViewItemDoubleClicked);
            ListViewItemDragStarting += new ListViewItemsHandler(FileListView_ListViewItemDragStarting);
            ListViewItemDragEnter += new DragEnterHandler(FileListView_ListViewItemDragEnter);
            ListViewItemRightMouseUp += new ListViewItemsHandler(FileListView_ListViewItemRightMouseUp);
            ListViewItemClicked += new ListViewItemHandler(FileListView_ListViewItemClicked);
            this.DragEnter += new DragEventHandler(FileListView_DragEnter);
            this.DragLeave += new DragEventHandler(FileListView_DragLeave);
            this.PreviewKeyDown += new KeyEventHandler(FileListView_PreviewKeyDown);
            FileDrop += new FileDropHandler(FileListView_FileDrop);
            // Subscribed only here. In multi-column mode these two handlers push the selected
            // directory into the child list or clear it.
            this.KeyUp += new KeyEventHandler(FileListView_KeyUp);
            this.SelectionChanged += new SelectionChangedEventHandler(FileListView_SelectionChanged);
        }

        #endregion
       
        #region パブリックメソッド
        /// <summary>
        /// 指定したリストの内容をコピー
        /// </summary>
        /// <param name="sourceList"></param>
        public void Clone(FileListView sourceList)
        {
            // A null or invalid source invalidates this list, which also clears every list below
            // it.
            if (sourceList == null || (!sourceList.IsValidRoot)) {
                this.IsValidRoot = false;
                return;
            }

            // While _cloning is true, SelectionChanged and ItemClicked do nothing and the Root
            // setter leaves the child alone. Otherwise the SetSelectItem below would push a new
            // root into the child list in the middle of the copy.
            _cloning = true;

            // Enables the list first, then pauses the watcher until the copy is finished and
            // SetWatcher points it at the copied root.
            this.IsValidRoot = true;
            _watcher.EnableRaisingEvents = false;

            _models.Clear();
            // Adds the source's own FileDataModel objects, so both lists share the instances; the
            // disk is not read again.
            foreach (FileDataModel model in sourceList._models) {
                _models.Add(model);
            }
            // Writes _root directly, bypassing the Root setter: no reload, no RootChanged and no
            // invalidation of the child list.
            this._root = sourceList.Root;
            UpdateHeader();

            SetSelectItem(sourceList.SelectedModel);
            // The scroll offset is copied after selection, so the view ends at the same position
            // as the source.
            this.ScrollOffset = sourceList.ScrollOffset;
            SetWatcher();

            _cloning = false;
        }

        /// <summary>
        /// アイテムを開く
        /// </summary>
        public void Open()
        {
            // Each selected item is opened separately through Utility.FileOpen.
            foreach (object item in SelectedItems) {
                Utility.FileOpen((item as FileDataModel).Filename);
            }
        }

        /// <summary>
        /// アイテムを指定した実行ファイルで開く
        /// </summary>
        /// <param name="exeName"></param>
        public void Open(string exeName)
        {
            //空文字列の場合
            if (exeName == string.Empty) {
                Open();
                return;
            }

            //複数ファイルがセレクトされている場合は一回で完了するように対応
            List<string> filenames = new List<string>();
            foreach (object item in SelectedItems) {
                filenames.Add((item as FileDataModel).Filename);
            }
            if (filenames.Count > 0) {
                Utility.FileOpen(filenames, exeName);
            }
        }

        /// <summary>
        /// アイテムをエクスプローラで表示
        /// </summary>
        public void ShowInExplorer()
        {
            foreach (object item in SelectedItems) {
                Utility.ShowInExplorer((item as FileDataModel).Filename);
            }
        }

        /// <summary>
        /// 新規ファイルの作成
        /// </summary>
        /// <param name="filename"></param>
        public void CreateFile(string filename)
        {
            // Keeps only the file-name part of the argument and joins it to the current root. For
            // example, "C:\x\new.txt" with root "D:\work" becomes "D:\work\new.txt". If the file
            // exists, a message is shown and nothing is written.
            filename = Path.Combine(this._root, Path.GetFileName(filename));
            if(File.Exists(filename)){
                MessageBox.Show("This filename is already exists.");
                return;
            }

            // Pausing here keeps the watcher from queuing a reload for this write. SetWatcher at
            // the end runs even after a caught exception.
            _watcher.EnableRaisingEvents = false;
            try {
                // Creates the file with no content.
                File.WriteAllText(filename, string.Empty);

                List<string> filenames = new List<string>();
                // Lowercased because SelectWithUpdate compares against lowercased model filenames.
                filenames.Add(filename.ToLower());
                SelectWithUpdate(filenames);
            } catch(IOException e){
                MessageBox.Show(e.Message);
            } catch(UnauthorizedAccessException e){
                MessageBox.Show(e.Message);
            }

            SetWatcher();
        }

        /// <summary>
        /// 新規ディレクトリの作成
        /// </summary>
        /// <param name="filename"></param>
        public void CreateDirectory(string filename)
        {
            // Like CreateFile: only the last path segment of the argument is used, joined to the
            // current root.
            filename = Path.Combine(this._root, Path.GetFileName(filename));
            if(Directory.Exists(filename)){
                MessageBox.Show("This folder name is already exists.");
                return;
            }

            // The watcher is paused around the creation and resumed by SetWatcher below, even if
            // creation fails.
            _watcher.EnableRaisingEvents = false;
            try {
                Directory.CreateDirectory(filename);

                List<string> filenames = new List<string>();
                filenames.Add(filename.ToLower());
                SelectWithUpdate(filenames);
            } catch (IOException e) {
                MessageBox.Show(e.Message);
            } catch (UnauthorizedAccessException e) {
                MessageBox.Show(e.Message);
            }

            SetWatcher();
        }

        /// <summary>
        /// プロパティウィンドウを表示
        /// </summary>
        public void ShowProperty()
        {
            // With nothing selected, the properties window is shown for the current directory
            // itself.
            List<string> filenames = new List<string>();
            foreach (object item in this.SelectedItems) {
                filenames.Add((item as FileDataModel).Filename);
            }
            if (filenames.Count == 0) {
                filenames.Add(_root);
            }

            Shell.ShowPropertyWindow(filenames);
        }

        /// <summary>
        /// クリップボードにコピー
        /// </summary>
        public void CopyToClipboard()
        {
            // Puts the full paths on the clipboard in FileDrop format, the same format
            // PasteFromClipboard and MoveFromClipboard read back.
            FileDataModelCollection models = this.SelectedModels;
            if (models.Count == 0) {
                return;
            }

            string[] strs = new string[models.Count];
            for (int i = 0; i < models.Count; i++) {
                strs[i] = models[i].Filename;
            }
            IDataObject data = new DataObject(DataFormats.FileDrop, strs);
            Clipboard.SetDataObject(data);
        }
		
        /// <summary>
        /// クリップボードにパスをコピー
        /// </summary>
        public void CopyPathToClipboard()
        {
            FileDataModelCollection models = this.SelectedModels;
            if (models.Count == 0) {
                return;
            }

            // One path per line. AppendLine also ends the last path with a newline.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < models.Count; i++) {
                sb.AppendLine(models[i].Filename);
            }
            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// クリップボードから貼り付け
        /// </summary>
        public void PasteFromClipboard()
        {
            // Only FileDrop data is used; anything else on the clipboard leaves fileNames null,
            // and nothing happens.
            IDataObject data = Clipboard.GetDataObject();
            string[] fileNames = (string[])data.GetData(DataFormats.FileDrop);

            List<string> files = new List<string>();
            if (fileNames != null) {
                foreach (string filename in fileNames) {
                    files.Add(filename);
                }

                if (files.Count != 0) {
                    //ウオッチャを一時停止
                    _watcher.EnableRaisingEvents = false;

                    //ファイルのコピー
                    files = Shell.CopyFiles(IntPtr.Zero, files, this.Root);

                    //リストの選択とアップデート
                    for (int i = 0; i < files.Count; i++) {
                        files[i] = files[i].ToLower();
                    }
                    SelectWithUpdate(files);

                    //ウオッチャの再開
                    SetWatcher();
                }
            }
        }

        /// <summary>
        /// クリップボードから移動
        /// </summary>
        public void MoveFromClipboard()
        {
            IDataObject data = Clipboard.GetDataObject();
            string[] fileNames = (string[])data.GetData(DataFormats.FileDrop);
            if (fileNames == null) {
                return;
            }

            List<string> files = new List<string>();
            foreach (string filename in fileNames) {
                files.Add(filename);
            }
            for (int i = files.Count - 1; i >= 0; i--) {
                // Sources whose folder is already _root are dropped, compared case-insensitively.
                // With root "C:\a", "C:\a\f.txt" is removed and "C:\b\g.txt" is kept. The loop
                // runs backward so RemoveAt does not shift entries it has yet to visit.
                if (string.Compare(Path.GetDirectoryName(files[i]), _root, true) == 0) {
                    files.RemoveAt(i);
                }
            }

            //移動
            if (files.Count != 0) {

                //ウオッチャを一時停止
                _watcher.EnableRaisingEvents = false;

                //ファイルの移動
                files = Shell.MoveFiles(IntPtr.Zero, files, this.Root);

                //リストの選択とアップデート
                for (int i = 0; i < files.Count; i++) {
                    files[i] = files[i].ToLower();
                }
                SelectWithUpdate(files);

                //ウオッチャの再開
                SetWatcher();
            }
        }

        /// <summary>
        /// 指定したファイルをコピー
        /// </summary>
        /// <param name="files"></param>
        public void CopyFiles(List<string> files)
        {
            //コピー
            if (files.Count != 0) {

                //ウオッチャを一時停止
                _watcher.EnableRaisingEvents = false;

                //ファイルのコピー
                files = Shell.CopyFiles(IntPtr.Zero, files, this.Root);

                //リストの選択とアップデート
                for (int i = 0; i < files.Count; i++) {
                    files[i] = files[i].ToLower();
                }
                SelectWithUpdate(files);

                //ウオッチャの再開
                SetWatcher();
            }
        }

        /// <summary>
        /// 指定したファイルを移動
        /// </summary>
        /// <param name="files"></param>
        public void MoveFiles(List<string> files)
        {
            // Unlike CopyFiles, this removes entries from the caller's list in place when they
            // already sit in _root.
            for (int i = files.Count - 1; i >= 0; i--) {
                if (string.Compare(Path.GetDirectoryName(files[i]), _root, true) == 0) {
                    files.RemoveAt(i);
                }
            }

            //移動
            if (files.Count != 0) {

                //ウオッチャを一時停止
                _watcher.EnableRaisingEvents = false;

                //ファイルの移動
                files = Shell.MoveFiles(IntPtr.Zero, files, this.Root);

                //リストの選択とアップデート
                for (int i = 0; i < files.Count; i++) {
                    files[i] = files[i].ToLower();
                }
                SelectWithUpdate(files);

                //ウオッチャの再開
                SetWatcher();
            }
        }

        /// <summary>
        /// ファイルの削除
        /// </summary>
        public void Delete()
        {
            if ((this.SelectedItems.Count != 0)) {
                // The selected index is kept so the item now at the same position can be selected
                // after the reload.
                int index = this.SelectedIndex;

                // The child list is cleared first, because it may be showing a folder that is
                // about to be deleted.
                if (_childList != null) {
                    _childList.IsValidRoot = false;
                }

                _watcher.EnableRaisingEvents = false;

                //削除
                List<string> filenames = new List<string>();
                foreach (object item in this.SelectedItems) {
                    filenames.Add((item as FileDataModel).Filename);
                }
                filenames = Shell.DeleteFiles(IntPtr.Zero, filenames);

                // For example, deleting index 3 of 10 items selects the new index 3, the item that
                // followed. If the index is past the new end, the last item is selected.
                SelectWithUpdate(index);

                SetWatcher();

                // With no items left there is no container to focus, so the list itself takes
                // focus.
                if (_models.Count == 0) {
                    this.Focus();
                }
            }
        }

        /// <summary>
        /// 拡張子でファイルを選択
        /// </summary>
        /// <param name="extentions"></param>
        public void SelectExtention(List<string> extentions)
        {
            // Selects every loaded item whose lowercased extension, such as ".txt", is in the
            // list, replacing the current selection. Entries must therefore be lowercase and
            // include the dot.
            var query = from x in _models.Cast<FileDataModel>() where extentions.Contains(Path.GetExtension(x.Filename).ToLower()) select x;
            List<object> items = new List<object>();
            foreach (FileDataModel model in query) {
                items.Add(model);
            }

            SetSelectItems(items, null);
        }

        /// <summary>
        /// 選択状態を反転
        /// </summary>
        public void InvertSelection()
        {
            // Directories never become selected. With files a, b, c and folder d, and b selected,
            // the new selection is a and c. The result replaces the previous selection.
            var query = from x in this.Items.Cast<FileDataModel>()
            where ((!this.SelectedItems.Contains(x) && !x.IsDirectory)) 
            select x;
            List<object> items = new List<object>();
            foreach (FileDataModel model in query) {
                items.Add(model);
            }

            SetSelectItems(items, null);
        }

        /// <summary>
        /// ファイル名の変更
        /// </summary>
        /// <param name="newName"></param>
        public void Rename(string newName)
        {
            // Works only on exactly one selected item. newName is joined to the current root. If
            // Shell.RenameFile returns false, the list is not reloaded, but the watcher is still
            // resumed.
            if (this.SelectedItems.Count == 1) {
                _watcher.EnableRaisingEvents = false;

                string newFilename = Path.Combine(this._root, newName);

                if(Shell.RenameFile(IntPtr.Zero, SelectedModel.Filename, newFilename)){

                    List<string> filenames = new List<string>();
                    filenames.Add(newFilename.ToLower());
                    SelectWithUpdate(filenames);
                }
                SetWatcher();
            }
        }

        /// <summary>
        /// 指定したフルパスのファイルのディレクトリに遷移し、
        /// そのファイルを選択する
        /// </summary>
        /// <param name="filename"></param>
        public void Browse(string filename)
        {
            // Only existing files are handled; File.Exists is false for a directory path, so that
            // does nothing. If the folder is already the root (same case), the Root setter does
            // not reload, and the matching item is still selected.
            if (File.Exists(filename)) {
                Root = Path.GetDirectoryName(filename);

                foreach (var model in _models) {
                    if (string.Compare(model.Filename, filename, true) == 0) {
                        SetSelectItem(model);
                        break;
                    }
                }
            }
        }
        #endregion

        #region プライベートメソッド

        /// <summary>
        /// 更新
        /// </summary>
        public void Update()
        {
            //更新前のリストの選択状態を保存
            List<string> selectedFilenames = new List<string>();
            // UpdateRoot refills _models from a fresh Shell.GetFileData result, so the old objects
            // cannot be used to reselect. Lowercased paths are saved and matched instead.
            foreach (object item in this.SelectedItems) {
                selectedFilenames.Add((item as FileDataModel).Filename.ToLower());
            }
            string currentFilename = string.Empty;
            if (this.SelectedItem != null) {
                currentFilename = (this.SelectedItem as FileDataModel).Filename.ToLower();
            }

            //更新前のスクロールオフセットを記憶
            this.BackupScrollOffset();

            //選択状態を維持したまま更新
            UpdateRoot();

            //以前の状態を選択する
            if (currentFilename != string.Empty) {
                // ScrollIntoView comes first so the item's container exists; with virtualization,
                // ContainerFromItem returns null for rows that were never generated. Focusing the
                // container lets keyboard navigation continue from that item.
                foreach (var model in _models) {
                    if (string.Compare(model.Filename, currentFilename, true) == 0) {
                        this.ScrollIntoView(model);
                        var myListBoxItem = (ListBoxItem)(this.ItemContainerGenerator.ContainerFromItem(model));
                        if (myListBoxItem != null) {
                            myListBoxItem.Focus();
                        }
                        break;
                    }
                }
            }
            // Selection is rebuilt by path. SelectedItem is set to the previous current item if it
            // still exists after the reload.
            this.SelectedItems.Clear();
            foreach (var model in _models) {
                if (selectedFilenames.Contains(model.Filename.ToLower())) {
                    this.SelectedItems.Add(model);
                    if (model.Filename.ToLower() == currentFilename) {
                        this.SelectedItem = model;
                    }
                }
            }

            //更新前のスクロールオフセットに戻す
            this.RestoreScrollOffset();
        }

        /// <summary>
        /// アイテムを選択して表示更新
        /// </summary>
        /// <param name="filenames"></param>
        private void SelectWithUpdate(List<string> filenames)
        {
            // filenames must already be lowercase. The scroll offset is restored first, then the
            // view scrolls to the selected item and focuses it.
            this.BackupScrollOffset();

            UpdateRoot();
            this.SelectedItems.Clear();
            foreach (var model in _models) {
                if (filenames.Contains(model.Filename.ToLower())) {
                    this.SelectedItems.Add(model);
                }
            }

            RestoreScrollOffset();
            if (this.SelectedItem != null) {
                this.ScrollIntoView(this.SelectedItem);
                var myListBoxItem = (ListBoxItem)(this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem));
                if (myListBoxItem != null) {
                    myListBoxItem.Focus();
                }
            }
        }

        /// <summary>
        /// アイテムを選択して表示更新
        /// </summary>
        /// <param name="index"></param>
        private void SelectWithUpdate(int index)
        {
            this.BackupScrollOffset();

            UpdateRoot();
            this.SelectedItems.Clear();
            // Delete passes an index from a non-empty selection, so index is at least 0. If it is
            // past the end, the last item is chosen; an empty list selects nothing.
            if (this.Items.Count > index) {
                this.SelectedItems.Add(this.Items[index]);
            } else if(this.Items.Count > 0){
                this.SelectedItems.Add(this.Items[this.Items.Count - 1]);
            }
            
            RestoreScrollOffset();
            if (this.SelectedItem != null) {
                this.ScrollIntoView(this.SelectedItem);
                var myListBoxItem = (ListBoxItem)(this.ItemContainerGenerator.ContainerFromItem(this.SelectedItem));
                if (myListBoxItem != null) {
                    myListBoxItem.Focus();
                }
            }
        }

        /// <summary>
        /// 指定したファイルを選択
        /// </summary>
        public void SetSelectFile(string filename)
        {
            // The path is compared case-insensitively against each model's full path; no match
            // does nothing.
            foreach (var model in _models) {
                if (string.Compare(model.Filename, filename, true) == 0) {
                    SetSelectItem(model);
                    break;
                }
            }
        }

        /// <summary>
        /// ルートを更新
        /// </summary>
        private void UpdateRoot()
        {
            // Cancels any pending drag-open, because the model it points at is about to be
            // replaced.
            _dragOpenModel = null;
            _dragOpenTimer.Stop();

            if (Directory.Exists(_root)) {
                //ディレクトリからアクセス権を取得できない場合は何もせず返る
                DirectorySecurity security;
                try {
                    // Reading the access control acts as a readability probe. If it throws, the
                    // method returns without changing the items, the header, the watcher or the
                    // scroll position, and without raising RootChanged.
                    security = Directory.GetAccessControl(_root);
                } catch {
                    return;
                }

                // Shows the wait cursor on the main window while the directory is read; it is
                // reset to null after the header update.
                Application.Current.MainWindow.Cursor = Cursors.Wait;

                //ファイルリストの更新
                FileDataModelCollection models = new FileDataModelCollection();
                // If Shell.GetFileData returns false, _models keeps its old contents, but the
                // header, watcher, scroll position and RootChanged still run below.
                if (Shell.GetFileData(_root, out models, _mask, _ignoreAttributes)) {
                    // Sorting comes before filtering, and filtering keeps the relative order, so
                    // the displayed list stays sorted.
                    Sort(ref models, _sortKey);

                    _models.Clear();
                    //拡張子で絞込
                    if (_validExtentions.Count == 0) {
                        foreach (FileDataModel item in models) {
                            _models.Add(item);
                        }
                    } else {
                        foreach (FileDataModel model in models) {
                            // Directories are always kept. With ValidExtentions {".jpg"}, "a.JPG"
                            // is kept because the extension is lowercased, "b.png" is dropped, and
                            // every folder stays.
                            if (((model.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                                || _validExtentions.Contains(Path.GetExtension(model.Filename).ToLower()))
                            {
                                _models.Add(model);
                            }
                        }
                    }

                    Shell.SHFILEINFO info = new Shell.SHFILEINFO();
                    Shell.GetShellInfo(_root, ref info);
                }

                UpdateHeader();
                Application.Current.MainWindow.Cursor = null;
            } else {
                // A root that no longer exists empties the list and clears _root, so RootChanged
                // below receives an empty string.
                _models.Clear();
                _root = string.Empty;
            }

            // Runs on both branches: the watcher is re-armed or disabled, the view jumps to the
            // top and listeners are notified.
            SetWatcher();
            ScrollToTop();
            if (RootChanged != null) {
                RootChanged(this, _root);
            }
        }

        /// <summary>
        /// ヘッダーを更新
        /// </summary>
        private void UpdateHeader()
        {
            // Only multi-column lists have a header to update. Column 0's header shows the root's
            // shell display name, or nothing when there is no root. This requires View to be a
            // GridView whose first header is a GridViewColumnHeader.
            if (_isMultiColumn) {
                var header = (GridViewColumnHeader)((GridView)this.View).Columns[0].Header;
                if (_root == string.Empty) {
                    header.Content = string.Empty;
                } else {
                    header.Content = Shell.GetDisplayName(_root);
                }
            }
        }

        /// <summary>
        /// 子ディレクトリが存在する場合はそちらに遷移する
        /// </summary>
        /// <returns></returns>
        private bool GoChild()
        {
            // Returns true whenever exactly one directory is selected, even in multi-column mode
            // when the list has neither parent nor child and nothing moves. Returns false
            // otherwise, which lets a double-click fall through to FileDoubleClicked.
            if (this.SelectedItems.Count == 1) {
                FileDataModel model = SelectedModel;
                if (model != null) {
                    if ((model.Attributes & FileAttributes.Directory) == FileAttributes.Directory) {

                        if (_isMultiColumn) {
                            if (_childList != null) {
                                // Compared case-insensitively so a child already showing this
                                // folder is not reloaded. The child then takes focus, and its
                                // first item is selected if nothing there is selected.
                                if (string.Compare(_childList.Root, model.Filename, true) != 0) {
                                    _childList.Root = model.Filename;
                                }
                                _childList.Focus();

                                if (_childList.Items.Count != 0 && _childList.SelectedItems.Count == 0) {
                                    _childList.SetSelectItem(_childList.Items[0]);
                                }
                            } else if (_parentList != null) {
                                // This is the last list, so every list's contents shift one step
                                // toward the head and this list loads the directory. For a chain
                                // A→B→C showing \, \x and \x\y with folder z selected in C, A
                                // clones \x, B clones \x\y, and C loads \x\y\z.
                                var list = _parentList;
                                while (list.ParentList != null) {
                                    list = list.ParentList;
                                }

                                while (list.ChildList != null) {
                                    list.Clone(list.ChildList);
                                    list = list.ChildList;
                                }
                                this.Root = model.Filename;
                                this.Focus();

                                if (_models.Count != 0) {
                                    SetSelectItem(_models[0]);
                                }
                            }
                        } else {
                            // A single list moves into the folder in place and selects its first
                            // entry.
                            this.Root = model.Filename;
                            if (_models.Count != 0) {
                                SetSelectItem(_models[0]);
                            }
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 一つ上のディレクトリに遷移する
        /// </summary>
        /// <returns></returns>
        private bool GoParent()
        {
            // At a drive root, GetDirectoryName returns null, so Directory.Exists fails and the
            // method returns false.
            string parent = Path.GetDirectoryName(Root);
            string current = Root;
            if (string.Compare(parent, current, true) != 0) {
                if (Directory.Exists(parent)) {
                    if (_isMultiColumn) {
                        // A list with a parent only moves focus to that parent; nothing is
                        // reloaded.
                        if (_parentList != null) {
                            _parentList.Focus();
                        } else if (_childList != null) {
                            // This is the head list, so contents shift toward the tail before the
                            // head loads the parent. A→B→C showing \x, \x\y and \x\y\z becomes: C
                            // clones \x\y, B clones \x, and A loads \ with x selected.
                            var list = _childList;
                            while (list.ChildList != null) {
                                list = list.ChildList;
                            }

                            while (list.ParentList != null) {
                                list.Clone(list.ParentList);
                                list = list.ParentList;
                            }

                            // _cloning stops the Root setter from clearing the child just filled
                            // by Clone. It also stops the SetSelectItem below from pushing a root
                            // into that child.
                            _cloning = true;
                            this.Root = parent;
                            foreach (var model in _models) {
                                if (string.Compare(model.Filename, current, true) == 0) {
                                    SetSelectItem(model);
                                    break;
                                }
                            }
                            _cloning = false;
                        }
                    } else {
                        // After going up, the folder that was just left is selected. Going up from
                        // C:\a\b loads C:\a with b selected.
                        this.Root = parent;
                        foreach (var model in _models) {
                            if (string.Compare(model.Filename, current, true) == 0) {
                                SetSelectItem(model);
                                break;
                            }
                        }
                    }

                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// ソートを行う
        /// </summary>
        private void Sort()
        {
            // Works on a copy because Sort(ref) builds a new collection, while _models must be
            // refilled in place for ItemsSource.
            FileDataModelCollection models = new FileDataModelCollection();
            foreach (var item in _models) {
                models.Add(item);
            }
            Sort(ref models, _sortKey);
            
            _models.Clear();
            foreach (var item in models) {
                _models.Add(item);
            }
        }

        #endregion

        #region プライベートメソッド

        /// <summary>
        /// ファイルリストをソートキーでソートする
        /// </summary>
        /// <param name="models"></param>
        /// <param name="sortKey"></param>
        private void Sort(ref FileDataModelCollection models, FileSortKey sortKey)
        {
            // Directories always come before files, and each group is ordered separately. With
            // Name keys, folders follow the chosen direction. With Size and Type keys, folders are
            // always in ascending Filename order. With Date keys, both groups follow the
            // direction. An unmatched key leaves models unchanged.
            FileDataModelCollection sortedModels = new FileDataModelCollection();

            switch (sortKey) {
            case FileSortKey.Name: {
                    // Orders by the whole Filename string with the default string comparer; for
                    // entries of one directory this amounts to ordering by name.
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.Filename 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby x.Filename 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.NameDescending: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.Filename descending 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby x.Filename descending 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.Size: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.Filename 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby x.FileSize 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.SizeDescending: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.Filename 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby x.FileSize descending 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.Type: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.Filename 
                        select x;
                    // The extension is lowercased, so "a.TXT" and "b.txt" tie. OrderBy is stable,
                    // so tied entries keep their incoming order.
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby Path.GetExtension(x.Filename).ToLower() 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.TypeDescending: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.Filename 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby Path.GetExtension(x.Filename).ToLower() descending 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.Date: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.FileDate 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby x.FileDate 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            case FileSortKey.DateDescending: {
                    var dirQuery = from x in models.Cast<FileDataModel>() 
                        where((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory) 
                        orderby x.FileDate descending 
                        select x;
                    var fileQuert = from x in models.Cast<FileDataModel>() 
                        where(!((x.Attributes & FileAttributes.Directory) == FileAttributes.Directory)) 
                        orderby x.FileDate descending 
                        select x;
                    foreach (FileDataModel item in dirQuery) {
                        sortedModels.Add(item);
                    }
                    foreach (FileDataModel item in fileQuert) {
                        sortedModels.Add(item);
                    }
                    models = sortedModels;
                    break;
                }
            }
        }

        /// <summary>
        /// ファイル監視用イベントに関連付け
        /// </summary>
        private void SetWatcher()
        {
            // Path is reassigned from Root on every call, so the watcher follows root changes. A
            // missing directory turns events off.
            if (Directory.Exists(_root)) {
                _watcher.Path = Root;
                _watcher.EnableRaisingEvents = true;
            } else {
                _watcher.EnableRaisingEvents = false;
            }
        }

        #endregion

        #region イベント
        /// <summary>
        /// PreviewKeyDown
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shift plus any key other than Shift itself, paging, Home/End or Up/Down starts an
            // incremental search; the excluded keys keep Shift range selection working. Key names
            // are appended through ToString, so Shift+R, Shift+E gives "RE", and a digit key adds
            // text such as "D1".
            if (Keyboard.Modifiers == ModifierKeys.Shift
                && e.Key != Key.LeftShift && e.Key != Key.RightShift
                && e.Key != Key.PageDown && e.Key != Key.PageUp
                && e.Key != Key.Home && e.Key != Key.End
                && e.Key != Key.Up && e.Key != Key.Down)
            {
                e.Handled = true;
                if (_incrementalWord != string.Empty) {
                    _incrementalWord += e.Key.ToString();
                } else {
                    _incrementalWord = e.Key.ToString();
                }

                // The search starts one row after the current selection and wraps around. It tries
                // a prefix match across the whole list first, then a substring match. For items
                // [a, rb, ra] with row 0 selected, "R" selects rb.
                int index = this.SelectedIndex;
                if (index < 0) {
                    index = 0;
                }
                // On the last row the index does not move, so the search starts at the current
                // item itself. An empty list skips every loop.
                if (index < _models.Count - 1) {
                    index += 1;
                }

                for (int i = index; i < _models.Count; i++) {
                    if (_models[i].DisplayName.ToLower().StartsWith(_incrementalWord.ToLower())) {
                        SetSelectItem(_models[i]);
                        return;
                    }
                }
                for (int i = 0; i < index; i++) {
                    if (_models[i].DisplayName.ToLower().StartsWith(_incrementalWord.ToLower())) {
                        SetSelectItem(_models[i]);
                        return;
                    }
                }
                for (int i = index; i < _models.Count; i++) {
                    if (_models[i].DisplayName.ToLower().Contains(_incrementalWord.ToLower())) {
                        SetSelectItem(_models[i]);
                        return;
                    }
                }
                for (int i = 0; i < index; i++) {
                    if (_models[i].DisplayName.ToLower().Contains(_incrementalWord.ToLower())) {
                        SetSelectItem(_models[i]);
                        return;
                    }
                }
            } else {
                // Any key that does not qualify, plain letters included, resets the search word.
                _incrementalWord = string.Empty;
            }

            // Also reached after a Shift key whose search found nothing. Shift+X with no match
            // still calls SetMultiSelectItem, and Shift+Right is both searched as "Right" and
            // handled as Right.
            switch (e.Key) {
            case Key.X:
                this.SetMultiSelectItem();
                break;
            case Key.Right:
                // Handled is set even when GoChild or GoParent does nothing, so the list never
                // applies its own Left/Right behaviour.
                this.GoChild();
                e.Handled = true;
                break;
            case Key.Left:
                this.GoParent();
                e.Handled = true;
                break;
            case Key.Up:
                break;
            case Key.Down:
                break;
            default:
                break;
            }
        }

        /// <summary>
        /// ColumnHeaderClicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        /// <param name="ascending"></param>
        private void FileListView_ColumnHeaderClicked(object sender, CustomListView.ColumnData data, bool ascending)
        {
            // Multi-column lists ignore header clicks. The header text picks the key and ascending
            // picks the direction. The SortKey setter then re-sorts only if the key changed.
            if (_isMultiColumn) {
                return;
            }

            if (data.HeaderText == FileListView.FilerConfig.NameHeaderText) {
                if(ascending)
                    SortKey = FileSortKey.Name;
                else
                    SortKey = FileSortKey.NameDescending;
            } else if (data.HeaderText == FileListView.FilerConfig.SizeHeaderText) {
                if (ascending)
                    SortKey = FileSortKey.Size;
                else
                    SortKey = FileSortKey.SizeDescending;
            } else if (data.HeaderText == FileListView.FilerConfig.TypeHeaderText) {
                if (ascending)
                    SortKey = FileSortKey.Type;
                else
                    SortKey = FileSortKey.TypeDescending;
            } else if (data.HeaderText == FileListView.FilerConfig.DateHeaderText) {
                if (ascending)
                    SortKey = FileSortKey.Date;
                else
                    SortKey = FileSortKey.DateDescending;
            }
        }

        /// <summary>
        /// DragEnter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted. Exactly Ctrl means Copy and no modifier means Move;
            // any other modifier combination leaves Effects as it arrived.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effects = DragDropEffects.None;
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control) {
                e.Effects = DragDropEffects.Copy;
            } else if (Keyboard.Modifiers == ModifierKeys.None) {
                e.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// ListViewItemDoubleClicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="item"></param>
        /// <param name="e"></param>
        private void FileListView_ListViewItemDoubleClicked(object sender, ListViewItem item, MouseButtonEventArgs e)
        {
            // GoChild checks the selected item, not the clicked one. When it does not navigate,
            // the clicked item's path is reported through FileDoubleClicked.
            if (!(GoChild())) {
                FileDataModel model = item.Content as FileDataModel;
                if (model != null && FileDoubleClicked != null) {
                    FileDoubleClicked(this, model.Filename);
                }
            }
        }

        /// <summary>
        /// ListViewItemDragEnter
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="item"></param>
        /// <param name="e"></param>
        private void FileListView_ListViewItemDragEnter(object sender, ListViewItem item, DragEventArgs e, ref bool allowDrop)
        {
            FileDataModel model = item.Content as FileDataModel;
            // A directory that is not itself among the dragged paths accepts the drop and restarts
            // the 1-second open timer. Dragging a folder over itself, or hovering a file, cancels
            // any pending open.
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && model.IsDirectory) {
                string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (fileNames.Where(x => string.Compare(x, model.Filename, true) == 0).Any()) {
                    _dragOpenTimer.Stop();
                    _dragOpenModel = null;
                } else {
                    allowDrop = true;

                    //遷移タイマー開始
                    _dragOpenTimer.Stop();
                    _dragOpenModel = model;
                    _dragOpenTimer.Start();
                }
            } else {
                _dragOpenTimer.Stop();
                _dragOpenModel = null;
            }
        }

        /// <summary>
        /// DragLeave
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_DragLeave(object sender, DragEventArgs e)
        {
            // Leaving the list cancels a pending hover-open.
            _dragOpenTimer.Stop();
            _dragOpenModel = null;
        }

        /// <summary>
        /// DragOpenTimer_Tick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _dragOpenTimer_Tick(object sender, EventArgs e)
        {
            // Blinks the target twice by switching its Tag between Active and DragOver, pumping
            // rendering with DoEvents and sleeping 80 ms between steps, which blocks for about 320
            // ms. Then a multi-column list selects the folder, and calls GoChild only when it has
            // no child list; a single list navigates into it.
            if (_dragOpenModel != null) {
                ListViewItem target = (ListViewItem)this.ItemContainerGenerator.ContainerFromItem(_dragOpenModel);
                if (target != null) {
                    for (int i = 0; i < 2; i++) {
                        target.Tag = ListItemStatus.Active;
                        Utility.DoEvents();
                        System.Threading.Thread.Sleep(80);

                        target.Tag = ListItemStatus.DragOver;
                        Utility.DoEvents();
                        System.Threading.Thread.Sleep(80);
                    }
                }

                if (_isMultiColumn) {
                    SetSelectItem(_dragOpenModel);
                    if (_childList == null) {
                        GoChild();
                    }
                } else {
                    Root = _dragOpenModel.Filename;
                }
            }
            // Clearing the model and stopping here makes each hover open at most one folder.
            _dragOpenModel = null;
            _dragOpenTimer.Stop();
        }

        /// <summary>
        /// ListViewItemDragStarting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="items"></param>
        private void FileListView_ListViewItemDragStarting(object sender, IList items)
        {
            // Puts the dragged items' full paths in FileDrop format; DoDragDrop blocks until the
            // drag ends.
            var query = from x in items.Cast<FileDataModel>()
                    select x.Filename;
            List<string> files = new List<string>();
            foreach (var file in query) {
                files.Add(file);
            }

            DataObject data = new DataObject(DataFormats.FileDrop, files.ToArray());
            DragDropEffects effect = DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Move);
        }

        /// <summary>
        /// FileDrop
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="files"></param>
        /// <param name="item"></param>
        /// <param name="effects"></param>
        private void FileListView_FileDrop(object sender, List<string> files, ListViewItem item, DragDropEffects effects)
        {
            // Any drop cancels a pending hover-open.
            _dragOpenTimer.Stop();
            _dragOpenModel = null;

            // Drop onto empty space or a file while any dropped path already lives in _root does
            // nothing. Even a mixed drop with just one such file is ignored as a whole.
            if ((item == null || (!((FileDataModel)item.Content).IsDirectory))
                    && files.Where(x => (string.Compare(_root, Path.GetDirectoryName(x), true) == 0)).Any()) {
                //自分自身のフォルダへのドロップなので何もしない
            } else if (item != null && ((FileDataModel)item.Content).IsDirectory
                && files.Where(x => (string.Compare(((FileDataModel)item.Content).Filename, x, true) == 0)).Any()) {
                //自分自身のフォルダへのドロップなので何もしない
            } else {
                // Ctrl is tested as a flag here, so Ctrl+Shift also copies, while DragEnter shows
                // Copy only for Ctrl alone.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) {
                    //ドロップ先がディレクトリでない場合はカレントディレクトリへコピー
                    if (item == null || (!((FileDataModel)item.Content).IsDirectory)) {
                        //ウオッチャを一時停止
                        _watcher.EnableRaisingEvents = false;

                        //ファイルのコピー
                        files = Shell.CopyFiles(IntPtr.Zero, files, this._root);

                        //リストの選択とアップデート
                        for (int i = 0; i < files.Count; i++) {
                            files[i] = files[i].ToLower();
                        }
                        SelectWithUpdate(files);

                        //ウオッチャの再開
                        SetWatcher();
                    } else {
                        // Copying or moving into a subfolder neither pauses the watcher nor
                        // reloads this list; the dropped items do not appear in the current
                        // directory.
                        Shell.CopyFiles(IntPtr.Zero, files, ((FileDataModel)item.Content).Filename);
                    }
                } else {
                    //ドロップ先がディレクトリでない場合はカレントディレクトリへ移動
                    if (item == null || (!((FileDataModel)item.Content).IsDirectory)) {
                        //ウオッチャを一時停止
                        _watcher.EnableRaisingEvents = false;

                        //ファイルの移動
                        files = Shell.MoveFiles(IntPtr.Zero, files, this._root);

                        //リストの選択とアップデート
                        for (int i = 0; i < files.Count; i++) {
                            files[i] = files[i].ToLower();
                        }
                        SelectWithUpdate(files);

                        //ウオッチャの再開
                        SetWatcher();
                    } else {
                        Shell.MoveFiles(IntPtr.Zero, files, ((FileDataModel)item.Content).Filename);
                    }
                }
            }
        }

        /// <summary>
        /// ListViewItemRightMouseUp
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="items"></param>
        private void FileListView_ListViewItemRightMouseUp(object sender, IList items)
        {
            if(items != null){
                // The mouse position is converted to screen coordinates and truncated to integers
                // for the shell menu. The menu is built from SelectedItems, not from the items
                // argument.
                Point pn = this.PointToScreen(Mouse.GetPosition(this));
                System.Drawing.Point pt = new System.Drawing.Point((int)pn.X, (int)pn.Y);
                ShellContextMenu menu = new ShellContextMenu();
                menu.ShowContextMenu(this.SelectedItems, pt);
            } else {
                // The list takes focus only when someone subscribes to the event.
                if(MouseRightButtonUpWithNoSelection != null){
                    this.Focus();
                    MouseRightButtonUpWithNoSelection(this, null);
                }
            }
        }

        /// <summary>
        /// PreviewMouseRightButtonUp
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// watcher_Renamed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _watcher_Renamed(object sender, RenamedEventArgs e)
        {
            // A rename always needs a full reload, so the flag is set without checking the changed
            // entry.
            _requireUpdate = true;
            _watcherTimer.Stop();
            _watcherTimer.Start();
        }

        /// <summary>
        /// watcher_Changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // When a reload is already pending, the checks are skipped and only the debounce is
            // extended. Otherwise, a Changed event for an entry that is now hidden is ignored when
            // Hidden items are excluded.
            if (!_requireUpdate) {
                //以下のケースについてはソートの対象にならないので何もしない
                //・ファイルの状態が変更され、属性がHiddenになった
                if ((e.ChangeType != WatcherChangeTypes.Deleted)
                        && (e.ChangeType != WatcherChangeTypes.Created)
                        && ((this._ignoreAttributes & FileAttributes.Hidden) == FileAttributes.Hidden))
                {
                    if (File.Exists(e.FullPath)) {
                        FileInfo file = new FileInfo(e.FullPath);
                        if ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) {
                            return;
                        }
                    }
                    else if (Directory.Exists(e.FullPath)) {
                        DirectoryInfo dir = new DirectoryInfo(e.FullPath);
                        if ((dir.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) {
                            return;
                        }
                    }
                }

                //ファイルの情報を更新するだけの場合はそのまま
                if (e.ChangeType == WatcherChangeTypes.Changed) {
                    // FileSystemWatcher raises its events off the UI thread, so the matching
                    // models are refreshed through the Dispatcher. A plain content or attribute
                    // change updates only those rows and does not trigger a reload.
                    this.Dispatcher.BeginInvoke(new Action(() => {
                        var models = from x in _models where string.Compare(x.Filename, e.FullPath, true) == 0 select x;
                        foreach (var model in models) {
                            model.UpdateInfo(false);
                        }
                    }));
                    return;
                }

                // Created and Deleted change which rows exist, so they need the full reload.
                _requireUpdate = true;
            }

            _watcherTimer.Stop();
            _watcherTimer.Start();
        }

        /// <summary>
        /// watcherTimer_Tick
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _watcherTimer_Tick(object sender, EventArgs e)
        {
            // Reloads once, with selection and scroll kept, then stops the timer until the next
            // watcher event restarts it.
            if (_requireUpdate) {
                Update();
                _requireUpdate = false;
            }
            _watcherTimer.Stop();
        }

        /// <summary>
        /// SizeChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the single column as wide as the list.
            if (_isMultiColumn) {
                ((GridView)this.View).Columns[0].Width = this.ActualWidth;
            }
        }

        /// <summary>
        /// KeyUp
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_KeyUp(object sender, KeyEventArgs e)
        {
            // SelectionChanged skips changes while navigation keys are held. The child list is
            // therefore updated once, on key release, instead of on every repeated row. A single
            // selected directory becomes the child's root; anything else clears the child.
            if (_isMultiColumn && _childList != null) {
                if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.PageUp || e.Key == Key.PageDown
                    || e.Key == Key.Home || e.Key == Key.End)
                {
                    if (this.SelectedItems.Count == 1) {
                        FileDataModel model = SelectedModel;
                        if (model != null) {
                            if (model.IsDirectory) {
                                if (_childList != null) {
                                    _childList.Root = model.Filename;
                                } else {
                                    this.GoChild();
                                    if (_parentList != null) {
                                        _parentList.Focus();
                                    }
                                }
                                return;
                            }
                        }
                    }
                    if (_childList != null) {
                        _childList.IsValidRoot = false;
                    }
                }
            }
        }

        /// <summary>
        /// Set during Clone and during GoParent's head reload. The Root setter, SelectionChanged
        /// and ItemClicked check it so chain updates don't cascade.
        /// </summary>
        bool _cloning = false;

        /// <summary>
        /// SelectionChanged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made while lists are being copied.
            if (_cloning) {
                return;
            }

            if (_isMultiColumn) {
                // While a navigation key is down, the work is left to FileListView_KeyUp.
                if (!Keyboard.IsKeyDown(Key.Up) && !Keyboard.IsKeyDown(Key.Down)
                        && !Keyboard.IsKeyDown(Key.PageUp) && !Keyboard.IsKeyDown(Key.PageDown)
                        && !Keyboard.IsKeyDown(Key.Home) && !Keyboard.IsKeyDown(Key.End))
                {
                    if (this.SelectedItems.Count == 1) {
                        FileDataModel model = SelectedModel;
                        if (model != null) {
                            if (model.IsDirectory) {
                                // A single selected directory becomes the child's root. A file or
                                // a multiple selection clears the child. With no child list,
                                // selecting a directory does nothing here; ItemClicked handles it.
                                if (_childList != null) {
                                    _childList.Root = model.Filename;
                                }
                                return;
                            }
                        }
                    }
                    if (_childList != null) {
                        _childList.IsValidRoot = false;
                    }
                }
            }
        }

        /// <summary>
        /// ListViewItemClicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="item"></param>
        /// <param name="e"></param>
        private void FileListView_ListViewItemClicked(object sender, ListViewItem item, MouseButtonEventArgs e)
        {
            if (_cloning) {
                return;
            }

            // Only the last list in a chain reacts. Clicking a single directory calls GoChild,
            // which shifts the chain's contents. The click is marked handled for any single
            // selection there, folder or not.
            if (_isMultiColumn) {
                if (this.SelectedItems.Count == 1 && _childList == null) {
                    FileDataModel model = SelectedModel;
                    if (model != null) {
                        if (model.IsDirectory) {
                            GoChild();
                        }
                    }
                    e.Handled = true;
                }
            }
        }
        #endregion
    }
    #endregion
}
