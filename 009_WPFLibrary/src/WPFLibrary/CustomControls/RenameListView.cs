/*
 * Builds a rename preview list for files taken from a FileListView. SetRenameTarget wraps the
 * source items in RenameModel rows held in _models, which is the ItemsSource. A SetMode call
 * records the rename parameters and runs Update, and every selection change runs Update again.
 * Update writes a preview NewName on each selected row, and SetNewName moves each non-empty
 * preview into CurrentName and marks the row edited. Column layout and header settings live in the
 * static RenameConfig, which every instance shares. Sorting, clipboard copying, deletion,
 * drag-out, shell context menus and Shift-letter incremental search all work on the same _models
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfLibrary.Components;

namespace WpfLibrary.CustomControls
{
	public class RenameListView : CustomListView
	{
		/// <summary>
		/// Receives the Filename of the row that was double-clicked, or of the focused row when
		/// Space, 5 or NumPad5 is pressed.
		/// </summary>
		public delegate void FileDoubleClickedHandler(object sender, string filename);

		public event FileDoubleClickedHandler FileDoubleClicked;
		/// <summary>
		/// Raised with null event args when a right-click release reports no items, after the list
		/// takes focus.
		/// </summary>
		public event MouseButtonEventHandler MouseRightButtonUpWithNoSelection;

		/// <summary>
		/// Selects the rename operation that Update applies; _renameMode holds the current value.
		/// </summary>
		public enum RenameStyle
		{
			ADD_ORIGINAL_STRING,
			ADD_ORIGINAL_NUMBER,
			ADD_ORIGINAL_ALPHABET,
			ADD_STRING_NUMBER,
			ADD_STRING_ALPHABET,
			REMOVE_STRING,
			REPLACE_STRING,
			REPLACE_EXTENTION,
			TRANSFORM_UPPERCASE,
			TRANSFORM_LOWERCASE,
			TRANSFORM_CAPITALIZE,
			TRANSFORM_ONEBYTE,
			TRANSFORM_TWOBYTE,
			TRANSFORM_DIGIT,
			MANUAL,
		}

		/// <summary>
		/// Each column has an ascending and a Descending key. RenameListView_ColumnHeaderClicked
		/// picks the key by matching header text.
		/// </summary>
		public enum RenameSortKey
		{
			IsEdited,
			Filename,
			CurrentName,
			NewName,
			Size,
			Type,
			Date,
			IsEditedDescending,
			FilenameDescending,
			CurrentNameDescending,
			NewNameDescending,
			SizeDescending,
			TypeDescending,
			DateDescending,
		}

		/// <summary>
		/// Sets where CombineString puts the added text: before the name, after it, or at
		/// _positionIndex.
		/// </summary>
		public enum RenamePositionType
		{
			START,
			END,
			INDEX,
		}

		/// <summary>
		/// Adds rename state to a FileDataModel: CurrentName starts as DisplayName, NewName holds
		/// the pending preview, and IsEdited marks rows whose CurrentName was changed by
		/// ApplyNewName.
		/// </summary>
		public class RenameModel : WpfLibrary.Models.FileDataModel
		{
			public string CurrentName
			{
				get
				{
					return _currentName;
				}
				set
				{
					if (_currentName != value)
					{
						_currentName = value;
						OnPropertyChanged("CurrentName");
					}
				}
			}

			/// <summary>
			/// Holds the pending name. Assigning a value equal to CurrentName stores an empty
			/// string. For example, with CurrentName "a.txt", setting "a.txt" leaves NewName as "",
			/// so the New Name column shows nothing when the rename would change nothing.
			/// </summary>
			public string NewName
			{
				get
				{
					return _newName;
				}
				set
				{
					if (_newName != value)
					{
						// This compares against _currentName, so CurrentName must be set before
						// NewName whenever both change.
						if (_currentName == value)
						{
							_newName = string.Empty;
						}
						else
						{
							_newName = value;
						}
						OnPropertyChanged("NewName");
					}
				}
			}

			/// <summary>
			/// The setter raises change notices for both IsEdited and Model. Templates bind
			/// Foreground to "Model" through RenameColorConverter, so the second notice is what
			/// makes those bindings re-read the value and recolour the row.
			/// </summary>
			public bool IsEdited
			{
				get
				{
					return _isEdited;
				}
				set
				{
					if (_isEdited != value)
					{
						_isEdited = value;
						OnPropertyChanged("IsEdited");
						OnPropertyChanged("Model");
					}
				}
			}

			private string _currentName = string.Empty;
			private string _newName = string.Empty;
			private bool _isEdited = false;

			/// <summary>
			/// Copies DisplayName into CurrentName, so the first preview is computed from the name
			/// as it appears in the source list.
			/// </summary>
			public RenameModel(WpfLibrary.Models.FileDataModel model) : base(model)
			{
				CurrentName = DisplayName;
			}

			/// <summary>
			/// Commits the preview. Blank or whitespace-only previews, and previews equal to
			/// CurrentName, are ignored, so IsEdited stays false for them.
			/// </summary>
			public void ApplyNewName()
			{
				if (NewName.Trim() != string.Empty && NewName != CurrentName)
				{
					// CurrentName is updated first. The NewName assignment that follows then
					// clears the preview through the setter's comparison.
					CurrentName = _newName;
					NewName = string.Empty;
					IsEdited = true;
				}
			}

			/// <summary>
			/// Returns the row to its starting state. DisplayName is never changed here, so it
			/// keeps the name that CurrentName started from.
			/// </summary>
			public void ResetName()
			{
				CurrentName = DisplayName;
				NewName = string.Empty;
				IsEdited = false;
			}
		}

		/// <summary>
		/// A named ObservableCollection type so that SelectedModels and the sort code can pass it
		/// around as a typed collection.
		/// </summary>
		public class RenameModelCollection : ObservableCollection<RenameModel>
		{

		}

		/// <summary>
		/// Static, so column widths and visibility persist across every RenameListView instance.
		/// Header text strings double as the keys that link ColumnData entries to these fields and
		/// to sort keys.
		/// </summary>
		public static class RenameConfig
		{
			/// <summary>
			/// Every RenameListView constructor assigns this same instance to its ColumnDatas.
			/// </summary>
			public static ColumnDataCollection ColumnDatas = new ColumnDataCollection();

			public static string IsEditedHeaderText = "Edited";
			public static string CurrentNameHeaderText = "Current Name";
			public static string NewNameHeaderText = "New Name";
			public static string SizeHeaderText = "Size";
			public static string TypeHeaderText = "Type";
			public static string DateHeaderText = "Date Modified";
			public static string FilenameHeaderText = "Filename";
			/// <summary>
			/// These widths and the visibility flags below are the values UpdateColumnDatas copies
			/// into newly built columns. The change handlers keep them in step with user resizing
			/// and hiding.
			/// </summary>
			public static double CurrentNameHeaderWidth = 120;
			public static double NewNameHeaderWidth = 120;
			public static double SizeHeaderWidth = 120;
			public static double TypeHeaderWidth = 120;
			public static double DateHeaderWidth = 120;
			public static double FilenameHeaderWidth = 120;
			public static bool SizeHeaderVisible = true;
			public static bool TypeHeaderVisible = true;
			public static bool DateHeaderVisible = true;
			public static bool FilenameHeaderVisible = false;

			/// <summary>
			/// Subscribes to the change events before the first build, so later edits to the
			/// columns are written back into the static fields.
			/// </summary>
			static RenameConfig()
			{
				ColumnDatas.HeaderWidthChanged += ColumnDatas_HeaderWidthChanged;
				ColumnDatas.HeadeVisibleChanged += ColumnDatas_HeadeVisibleChanged;
				UpdateColumnDatas();
			}

			/// <summary>
			/// A null data argument sets all four hideable columns visible, including Filename,
			/// which starts hidden.
			/// </summary>
			private static void ColumnDatas_HeadeVisibleChanged(CustomListView sender, ColumnData data)
			{
				// Any other header text, such as the empty text of the Edited column, matches none
				// of the branches and changes nothing.
				if (data == null)
				{
					SizeHeaderVisible = true;
					TypeHeaderVisible = true;
					DateHeaderVisible = true;
					FilenameHeaderVisible = true;
				}
				else if (data.HeaderText == SizeHeaderText)
				{
					SizeHeaderVisible = data.IsVisible;
				}
				else if (data.HeaderText == TypeHeaderText)
				{
					TypeHeaderVisible = data.IsVisible;
				}
				else if (data.HeaderText == DateHeaderText)
				{
					DateHeaderVisible = data.IsVisible;
				}
				else if (data.HeaderText == FilenameHeaderText)
				{
					FilenameHeaderVisible = data.IsVisible;
				}
			}

			/// <summary>
			/// Matches on header text. Changing a Header*Text field without rebuilding would break
			/// the link between a column and its width field.
			/// </summary>
			private static void ColumnDatas_HeaderWidthChanged(CustomListView sender, ColumnData data)
			{
				if (data.HeaderText == CurrentNameHeaderText)
				{
					CurrentNameHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == NewNameHeaderText)
				{
					NewNameHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == SizeHeaderText)
				{
					SizeHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == TypeHeaderText)
				{
					TypeHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == DateHeaderText)
				{
					DateHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == FilenameHeaderText)
				{
					FilenameHeaderWidth = data.HeaderWidth;
				}
			}

			/// <summary>
			/// Clears and rebuilds all seven columns in a fixed order: Edited, Current Name, New
			/// Name, Size, Type, Date, Filename. Calling it again re-applies the stored widths and
			/// visibility.
			/// </summary>
			public static void UpdateColumnDatas()
			{
				ColumnDatas.Clear();

				// Is Edited
				ColumnData Edited = new ColumnData();
				// An empty header identifies this column. RenameListView_ColumnHeaderClicked maps
				// an empty header to the IsEdited sort keys.
				Edited.HeaderText = string.Empty;
				Edited.HeaderWidth = 30;
				// The Edited, Current Name and New Name columns cannot be hidden. Only Size, Type,
				// Date and Filename set EnableHidden to true.
				Edited.EnableHidden = false;
				Edited.IsVisible = true;
				Edited.Template = GetIsEditedNameTemplete();
				ColumnDatas.Add(Edited);

				// Current Name
				ColumnData CurrentName = new ColumnData();
				CurrentName.HeaderText = CurrentNameHeaderText;
				CurrentName.HeaderAlignment = HorizontalAlignment.Left;
				CurrentName.HeaderWidth = CurrentNameHeaderWidth;
				CurrentName.EnableHidden = false;
				CurrentName.IsVisible = true;
				CurrentName.Template = GetCurrentNameTemplete();
				ColumnDatas.Add(CurrentName);

				// New Name
				ColumnData NewName = new ColumnData();
				NewName.HeaderText = NewNameHeaderText;
				NewName.HeaderAlignment = HorizontalAlignment.Left;
				NewName.HeaderWidth = NewNameHeaderWidth;
				NewName.EnableHidden = false;
				NewName.IsVisible = true;
				NewName.Template = GetNewNameTemplete();
				ColumnDatas.Add(NewName);

				// Size
				ColumnData Size = new ColumnData();
				Size.HeaderText = SizeHeaderText;
				Size.HeaderAlignment = HorizontalAlignment.Right;
				Size.HeaderWidth = SizeHeaderWidth;
				Size.EnableHidden = true;
				Size.IsVisible = SizeHeaderVisible;
				Size.Template = GetSizeTemplete();
				ColumnDatas.Add(Size);

				// Type
				ColumnData Type = new ColumnData();
				Type.HeaderText = TypeHeaderText;
				Type.HeaderAlignment = HorizontalAlignment.Left;
				Type.HeaderWidth = TypeHeaderWidth;
				Type.EnableHidden = true;
				Type.IsVisible = TypeHeaderVisible;
				Type.Template = GetTypeTemplete();
				ColumnDatas.Add(Type);

				// Date Modified
				ColumnData Date = new ColumnData();
				Date.HeaderText = DateHeaderText;
				Date.HeaderAlignment = HorizontalAlignment.Left;
				Date.HeaderWidth = DateHeaderWidth;
				Date.EnableHidden = true;
				Date.IsVisible = DateHeaderVisible;
				Date.Template = GetDateTemplete();
				ColumnDatas.Add(Date);

				// Filename
				ColumnData Filename = new ColumnData();
				Filename.HeaderText = FilenameHeaderText;
				Filename.HeaderAlignment = HorizontalAlignment.Left;
				Filename.HeaderWidth = FilenameHeaderWidth;
				Filename.EnableHidden = true;
				Filename.IsVisible = FilenameHeaderVisible;
				Filename.Template = GetFilenameTemplete();
				ColumnDatas.Add(Filename);
			}

			/// <summary>
			/// Shows the IsEdited flag as text through RenameIsEditedConverter, coloured like the
			/// other columns through the Model binding.
			/// </summary>
			private static DataTemplate GetIsEditedNameTemplete()
			{
				var Factory = new FrameworkElementFactory(typeof(TextBlock));
				var TextBinding = new System.Windows.Data.Binding("IsEdited");
				TextBinding.Converter = new Converters.RenameIsEditedConverter();
				Factory.SetBinding(TextBlock.TextProperty, TextBinding);
				// This binding is refreshed by the Model change notice raised from the IsEdited
				// setter.
				var ForegroundBinding = new System.Windows.Data.Binding("Model");
				ForegroundBinding.Converter = new Converters.RenameColorConverter();
				Factory.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding);
				Factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				Factory.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

				// Each template is built in code with FrameworkElementFactory rather than XAML,
				// and is typed for the base FileDataModel.
				var Template = new DataTemplate
				{
					VisualTree = Factory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}

			/// <summary>
			/// Places a 16x16 icon, produced by IconConverter from the row's Model, next to the
			/// CurrentName text in a horizontal StackPanel.
			/// </summary>
			private static DataTemplate GetCurrentNameTemplete()
			{
				// Icon
				var ImageFactory = new FrameworkElementFactory(typeof(Image));
				var Model = new System.Windows.Data.Binding("Model");
				Model.Converter = new Converters.IconConverter();
				ImageFactory.SetBinding(Image.SourceProperty, Model);
				ImageFactory.SetValue(WidthProperty, 16.0);
				ImageFactory.SetValue(HeightProperty, 16.0);

				// Text - Current Name
				var TextFactory = new FrameworkElementFactory(typeof(TextBlock));
				TextFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("CurrentName"));
				var ForegroundBinding = new System.Windows.Data.Binding("Model");
				ForegroundBinding.Converter = new Converters.RenameColorConverter();
				TextFactory.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding);
				TextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				TextFactory.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

				var ParentFactory = new FrameworkElementFactory(typeof(StackPanel));
				ParentFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
				ParentFactory.AppendChild(ImageFactory);
				ParentFactory.AppendChild(TextFactory);

				var Template = new DataTemplate
				{
					VisualTree = ParentFactory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}

			private static DataTemplate GetNewNameTemplete()
			{
				// Text
				var TextFactory = new FrameworkElementFactory(typeof(TextBlock));
				TextFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("NewName"));
				// The preview column uses a fixed black brush instead of the Model colour binding,
				// so its colour does not follow IsEdited.
				TextFactory.SetValue(TextBlock.ForegroundProperty, Brushes.Black);
				TextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				TextFactory.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

				var Template = new DataTemplate
				{
					VisualTree = TextFactory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}

			private static DataTemplate GetSizeTemplete()
			{
				// Text
				var Factory = new FrameworkElementFactory(typeof(TextBlock));
				// Shows FileSize formatted by SizeConverter, right-aligned by stretching the
				// TextBlock across the cell and aligning its text right.
				var TextBinding = new System.Windows.Data.Binding("FileSize");
				TextBinding.Converter = new Converters.SizeConverter();
				Factory.SetBinding(TextBlock.TextProperty, TextBinding);
				var ForegroundBinding = new System.Windows.Data.Binding("Model");
				ForegroundBinding.Converter = new Converters.RenameColorConverter();
				Factory.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding);
				Factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				Factory.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
				Factory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);

				var Template = new DataTemplate
				{
					VisualTree = Factory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}

			private static DataTemplate GetTypeTemplete()
			{
				// Text
				var Factory = new FrameworkElementFactory(typeof(TextBlock));
				// Shows TypeName without a converter. The Type sort key orders by lowercased
				// extension instead.
				Factory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("TypeName"));
				var ForegroundBinding = new System.Windows.Data.Binding("Model");
				ForegroundBinding.Converter = new Converters.RenameColorConverter();
				Factory.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding);
				Factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);

				var Template = new DataTemplate
				{
					VisualTree = Factory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}

			private static DataTemplate GetDateTemplete()
			{
				// Text
				var Factory = new FrameworkElementFactory(typeof(TextBlock));
				var TextBinding = new System.Windows.Data.Binding("FileDate");
				TextBinding.Converter = new Converters.DateConverter();
				Factory.SetBinding(TextBlock.TextProperty, TextBinding);
				var ForegroundBinding = new System.Windows.Data.Binding("Model");
				ForegroundBinding.Converter = new Converters.RenameColorConverter();
				Factory.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding);
				Factory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);

				var Template = new DataTemplate
				{
					VisualTree = Factory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}

			private static DataTemplate GetFilenameTemplete()
			{
				// Text - Filename
				var TextFactory = new FrameworkElementFactory(typeof(TextBlock));
				// This column shows DisplayName, which keeps the starting name after CurrentName
				// is changed.
				TextFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("DisplayName"));
				var ForegroundBinding = new System.Windows.Data.Binding("Model");
				ForegroundBinding.Converter = new Converters.RenameColorConverter();
				TextFactory.SetBinding(TextBlock.ForegroundProperty, ForegroundBinding);
				TextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				TextFactory.SetValue(TextBlock.MarginProperty, new Thickness(2, 0, 0, 0));

				var Template = new DataTemplate
				{
					VisualTree = TextFactory,
					DataType = typeof(WpfLibrary.Models.FileDataModel)
				};

				return Template;
			}
		}

		/// <summary>
		/// The ItemsSource for the whole lifetime of the control. Sort and Delete change its
		/// contents and never replace the instance.
		/// </summary>
		private RenameModelCollection _models = new RenameModelCollection();
		/// <summary>
		/// Letters typed with Shift held accumulate here. Any other key clears it.
		/// </summary>
		private string _incrementalWord = string.Empty;
		private FileListView _target = null;
		private RenameStyle _renameMode = RenameStyle.ADD_ORIGINAL_STRING;
		private RenamePositionType _positionType = RenamePositionType.START;
		private int _positionIndex = 0;
		private string _renameText = string.Empty;
		/// <summary>
		/// Rename parameters from the last SetMode call, read by Update. _numberFormat is a run of
		/// zeros _numberDigit long.
		/// </summary>
		private int _numberStart = 0;
		private int _numberDigit = 1;
		private string _numberFormat = string.Empty;
		private char _alphabetStart = 'a';
		/// <summary>
		/// Rows start in Filename order, but Sort runs only when the SortKey setter receives a
		/// different key.
		/// </summary>
		private RenameSortKey _sortKey = RenameSortKey.Filename;

		/// <summary>
		/// Wires the base-class item events to local handlers and adds a tooltip setter to the
		/// inherited ItemContainerStyle, so hovering a row shows its Filename.
		/// </summary>
		public RenameListView()
		{
			ColumnDatas = RenameConfig.ColumnDatas;
			// Binding to _models means any Clear or Add on it updates the view directly.
			ItemsSource = _models;
			ColumnHeaderClicked += RenameListView_ColumnHeaderClicked;
			ListViewItemDoubleClicked += RenameListView_ListViewItemDoubleClicked;
			ListViewItemDragStarting += RenameListView_ListViewItemDragStarting;
			ListViewItemRightMouseUp += RenameListView_ListViewItemRightMouseUp;
			DragEnter += RenameListView_DragEnter;
			PreviewKeyDown += RenameListView_PreviewKeyDown;
			SelectionChanged += RenameListView_SelectionChanged;

			Setter setter = new System.Windows.Setter();
			setter.Property = System.Windows.FrameworkElement.ToolTipProperty;
			setter.Value = new System.Windows.Data.Binding("Filename");
			ItemContainerStyle.Setters.Add(setter);
		}

		/// <summary>
		/// Copies only the selected source items when the target has a selection, and all items
		/// otherwise. A null target or one with no items disables this control instead.
		/// </summary>
		public void SetRenameTarget(FileListView target)
		{
			_target = target;
			// Clearing first means repeated calls replace the rows rather than adding to them.
			_models.Clear();
			if (_target != null && _target.Items.Count != 0)
			{
				if (_target.SelectedItems.Count == 0)
				{
					foreach (var model in _target.Items)
					{
						_models.Add(new RenameModel((WpfLibrary.Models.FileDataModel)model));
					}
				}
				else
				{
					var SelectedModels = _target.SelectedModels;
					foreach (WpfLibrary.Models.FileDataModel model in SelectedModels)
					{
						_models.Add(new RenameModel(model));
					}
				}
			}
			else
			{
				// IsEnabled is set only here, so a later call with a filled target does not set it
				// back.
				IsEnabled = false;
			}
		}

		/// <summary>
		/// Stores the parameters for adding a fixed string and recomputes the preview immediately.
		/// </summary>
		public void SetModeAddString(RenamePositionType positionType, int positionIndex, string text)
		{
			_renameMode = RenameStyle.ADD_ORIGINAL_STRING;
			_positionType = positionType;
			_positionIndex = positionIndex;
			_renameText = text;
			Update();
		}

		/// <summary>
		/// A negative start becomes 0 and a digit count below 1 becomes 1. For example, start 7
		/// with 3 digits builds the format "000", so Update numbers selected rows 007, 008, 009.
		/// </summary>
		public void SetModeAddNumber(RenamePositionType positionType, int positionIndex, int start, int digit)
		{
			_renameMode = RenameStyle.ADD_ORIGINAL_NUMBER;
			_positionType = positionType;
			_positionIndex = positionIndex;
			_numberStart = start;
			if (_numberStart<0)
			{
				_numberStart = 0;
			}
			_numberDigit = digit;
			if (_numberDigit < 1)
			{
				_numberDigit = 1;
			}
			// PadLeft on an empty string yields _numberDigit zeros. Used as a custom numeric
			// format, it pads shorter numbers with leading zeros and leaves longer numbers uncut.
			_numberFormat = string.Empty.PadLeft(_numberDigit, '0');
			Update();
		}

		/// <summary>
		/// Stores the alphabet start letter and recomputes the preview.
		/// </summary>
		public void SetModeAddAlphabet(RenamePositionType positionType, int positionIndex, char start)
		{
			_renameMode = RenameStyle.ADD_ORIGINAL_ALPHABET;
			_positionType = positionType;
			_positionIndex = positionIndex;
			_alphabetStart = start;
			if (_alphabetStart < 0)
			{
				_alphabetStart = 'a';
			}
			Update();
		}

		/// <summary>
		/// Joins the added text to originalText according to _positionType. Any value other than
		/// START or INDEX appends.
		/// </summary>
		private string CombineString(string originalText, string addText)
		{
			switch (_positionType)
			{
				case RenamePositionType.START:
					return addText + originalText;
				case RenamePositionType.INDEX:
					// INDEX positions are clamped to the string. For example, with originalText
					// "photo" (length 5), index 9 becomes 5 and appends, and index -2 becomes 0
					// and prepends.
					int PositionIndex = _positionIndex;
					if (PositionIndex < 0)
					{
						PositionIndex = 0;
					}
					else if (PositionIndex > originalText.Length)
					{
						PositionIndex = originalText.Length;
					}
					return originalText.Insert(PositionIndex, addText);
				case RenamePositionType.END:
					return originalText + addText;
				default:
					return originalText + addText;
			}
		}

		/// <summary>
		/// Recomputes every preview from scratch, so rows that have left the selection lose their
		/// old preview.
		/// </summary>
		private void Update()
		{
			foreach (var model in _models)
			{
				model.NewName = string.Empty;
			}
			// With nothing selected, all previews stay empty.
			if (this.SelectedItems.Count != 0)
			{
				// The counter starts at _numberStart and moves on only for numbered rows, in the
				// order of SelectedItems.
				int index = _numberStart;
				foreach (var model in this.SelectedItems)
				{
					switch (_renameMode)
					{
						case RenameStyle.ADD_ORIGINAL_STRING:
							((RenameModel)model).NewName = CombineString(((RenameModel)model).CurrentName, _renameText);
							break;
						case RenameStyle.ADD_ORIGINAL_NUMBER:
							((RenameModel)model).NewName = CombineString(((RenameModel)model).CurrentName, index.ToString(_numberFormat));
							// The counter grows once per selected row, so three selected rows
							// starting at 1 receive 1, 2 and 3.
							index++;
							break;
					}
				}
			}
		}

		/// <summary>
		/// Commits previews on every row, not just selected ones. Rows that Update left empty are
		/// skipped by ApplyNewName.
		/// </summary>
		public void SetNewName()
		{
			foreach (var model in _models)
			{
				model.ApplyNewName();
			}
		}

		/// <summary>
		/// Resets only the selected rows. ResetAll does the same for every row.
		/// </summary>
		public void Reset()
		{
			foreach (var model in this.SelectedItems)
			{
				((RenameModel)model).ResetName();
			}
		}

		public void ResetAll()
		{
			foreach (var model in _models)
			{
				model.ResetName();
			}
		}

		/// <summary>
		/// Puts the selected rows' Filename values on the clipboard in FileDrop format, so they can
		/// be pasted as files. Nothing happens when no row is selected.
		/// </summary>
		public void CopyToClipboard()
		{
			var CopyModels = SelectedModels;
			if (CopyModels.Count != 0)
			{
				string[] filenames = new string[CopyModels.Count];
				for (int i = 0; i < CopyModels.Count; i++)
				{
					filenames[i] = CopyModels[i].Filename;
				}
				// FileDrop data must be a string array of paths, which is why the filenames are
				// copied into an array first.
				System.Windows.IDataObject dato = new System.Windows.DataObject(System.Windows.DataFormats.FileDrop, filenames);
				System.Windows.Clipboard.SetDataObject(dato);
			}
		}

		/// <summary>
		/// Copies the Filename values as text, one per line. AppendLine also leaves a newline after
		/// the last entry.
		/// </summary>
		public void CopyPathToClipboard()
		{
			var CopyModels = SelectedModels;
			if (CopyModels.Count != 0)
			{
				System.Text.StringBuilder builder = new System.Text.StringBuilder();
				for (int i = 0; i < CopyModels.Count; i++)
				{
					builder.AppendLine(CopyModels[i].Filename);
				}
				System.Windows.Clipboard.SetText(builder.ToString());
			}
		}

		/// <summary>
		/// Removes the selected rows from this list only; the source FileListView and the files on
		/// disk are not touched here.
		/// </summary>
		public void Delete()
		{
			if (this.SelectedItems.Count != 0)
			{
				// When every row is selected, a single Clear replaces the item-by-item removal.
				if (this.SelectedItems.Count == _models.Count)
				{
					_models.Clear();
				}
				else
				{
					// Remembers where the focused row sat before removal. After removal, that same
					// index points to the row that moved into its place.
					int FocusIndex = this.SelectedIndex;
					if (FocusedItem != null)
					{
						FocusIndex = _models.IndexOf((RenameModel)FocusedItem.Content);
					}
					// Removes from the last selected entry back to the first, because each Remove
					// also drops the row from SelectedItems and shifts the entries after it.
					for (int i = this.SelectedItems.Count - 1; i >= 0; i--)
					{
						_models.Remove((RenameModel)this.SelectedItems[i]);
					}
					// Selecting by the remembered index keeps the cursor near the deleted block.
					// SetSelectItem then takes over the selection and focus handling for the
					// chosen row.
					SelectedIndex = FocusIndex;
					if (SelectedItem != null)
					{
						SetSelectItem(SelectedItem);
					}
					else if (_models.Count == 0)
					{
						this.Focus();
					}
				}
			}
		}

		/// <summary>
		/// Selects every currently unselected row that is not a directory. Directories are
		/// therefore never selected by inverting.
		/// </summary>
		public void InvertSelection()
		{
			// Reads Items, the displayed rows, and tests membership in SelectedItems before
			// SetSelectItems replaces the selection.
			var NonSelectedItems = from RenameModel x in Items where !this.SelectedItems.Contains(x) && x.IsDirectory == false select x;
			List<object> NonSelectedModels = new List<object>();
			foreach (var Model in NonSelectedItems)
			{
				NonSelectedModels.Add(Model);
			}
			SetSelectItems(NonSelectedModels, null);
		}

		/// <summary>
		/// Sorts a copy of _models, then clears and refills _models itself, so the ItemsSource
		/// binding stays attached to the same collection.
		/// </summary>
		private void Sort()
		{
			RenameModelCollection Models = new RenameModelCollection();
			foreach (var model in _models)
			{
				RenameModel SortModel = (RenameModel)model;
				Models.Add(SortModel);
			}

			// The ref overload replaces the local reference with its own new collection, so the
			// copy made above is not reordered in place.
			Sort(ref Models, _sortKey);

			// Clearing _models drops the current selection. The SortKey setter saves and restores
			// it around this call.
			_models.Clear();
			foreach (var model in Models)
			{
				RenameModel SortModel = (RenameModel)model;
				_models.Add(SortModel);
			}
		}

		/// <summary>
		/// Every key puts directories before files and orders each group separately. For the Size
		/// and Type keys, directories are ordered by CurrentName in both directions.
		/// </summary>
		private void Sort(ref RenameModelCollection models, RenameSortKey sortKey)
		{
			// Each case fills Temp with directories first, then files. LINQ orderby is a stable
			// sort, so rows with equal keys keep their earlier relative order.
			RenameModelCollection Temp = new RenameModelCollection();

			switch (sortKey)
			{
				case RenameSortKey.IsEdited:
					// A row counts as a directory when the Directory flag is set in its
					// attributes, whatever other flags are present.
					var DirectoryItemsIsEdited = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.IsEdited select x;
					var FileItemsIsEdited = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.IsEdited select x;
					foreach (var model in DirectoryItemsIsEdited)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsIsEdited)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.IsEditedDescending:
					var DirectoryItemsIsEditedDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.IsEdited descending select x;
					var FileItemsIsEditedDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.IsEdited descending select x;
					foreach (var model in DirectoryItemsIsEditedDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsIsEditedDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.CurrentName:
					var DirectoryItemsCurrentName = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.CurrentName select x;
					var FileItemsCurrentName = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.CurrentName select x;
					foreach (var model in DirectoryItemsCurrentName)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsCurrentName)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.CurrentNameDescending:
					var DirectoryItemsCurrentNameDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.CurrentName descending select x;
					var FileItemsCurrentNameDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.CurrentName descending select x;
					foreach (var model in DirectoryItemsCurrentNameDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsCurrentNameDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.NewName:
					var DirectoryItemsNewName = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.NewName select x;
					var FileItemsNewName = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.NewName select x;
					foreach (var model in DirectoryItemsNewName)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsNewName)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.NewNameDescending:
					var DirectoryItemsNewNameDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.NewName descending select x;
					var FileItemsNewNameDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.NewName descending select x;
					foreach (var model in DirectoryItemsNewNameDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsNewNameDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.Size:
					// Directories have no meaningful file size here, so they are ordered by
					// CurrentName while files are ordered by FileSize.
					var DirectoryItemsSize = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.CurrentName select x;
					var FileItemsSize = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.FileSize select x;
					foreach (var model in DirectoryItemsSize)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsSize)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.SizeDescending:
					var DirectoryItemsSizeDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.CurrentName select x;
					var FileItemsSizeDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.FileSize descending select x;
					foreach (var model in DirectoryItemsSizeDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsSizeDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.Type:
					var DirectoryItemsType = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.CurrentName select x;
					// Files are grouped by lowercased extension, so "A.TXT" and "b.txt" both sort
					// under ".txt". Files without an extension get an empty key and sort first.
					var FileItemsType = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby System.IO.Path.GetExtension(x.Filename).ToLower() select x;
					foreach (var model in DirectoryItemsType)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsType)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.TypeDescending:
					var DirectoryItemsTypeDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.CurrentName select x;
					var FileItemsTypeDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby System.IO.Path.GetExtension(x.Filename).ToLower() descending select x;
					foreach (var model in DirectoryItemsTypeDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsTypeDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.Date:
					var DirectoryItemsDate = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.FileDate select x;
					var FileItemsDate = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.FileDate select x;
					foreach (var model in DirectoryItemsDate)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsDate)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.DateDescending:
					var DirectoryItemsDateDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.FileDate descending select x;
					var FileItemsDateDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.FileDate descending select x;
					foreach (var model in DirectoryItemsDateDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsDateDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				// The Filename key orders by DisplayName, the starting name, rather than by
				// CurrentName.
				case RenameSortKey.Filename:
					var DirectoryItemsTitle = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.DisplayName select x;
					var FileItemsTitle = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.DisplayName select x;
					foreach (var model in DirectoryItemsTitle)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsTitle)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
				case RenameSortKey.FilenameDescending:
					var DirectoryItemsTitleDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) == FileAttributes.Directory orderby x.DisplayName descending select x;
					var FileItemsTitleDescending = from RenameModel x in models where (x.Attributes & FileAttributes.Directory) != FileAttributes.Directory orderby x.DisplayName descending select x;
					foreach (var model in DirectoryItemsTitleDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					foreach (var model in FileItemsTitleDescending)
					{
						RenameModel SortModel = (RenameModel)model;
						Temp.Add(SortModel);
					}
					models = Temp;
					break;
			}
		}

		#region Event

		/// <summary>
		/// Handles Shift-letter incremental search on CurrentName, plus the X, Space, 5 and NumPad5
		/// shortcuts.
		/// </summary>
		private void RenameListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only Shift may be held, and Shift with the selection-extending navigation keys, or
			// Shift pressed alone, is left to normal handling.
			if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Shift
				&& e.Key != System.Windows.Input.Key.LeftShift
				&& e.Key != System.Windows.Input.Key.RightShift
				&& e.Key != System.Windows.Input.Key.PageUp
				&& e.Key != System.Windows.Input.Key.PageDown
				&& e.Key != System.Windows.Input.Key.Home
				&& e.Key != System.Windows.Input.Key.End
				&& e.Key != System.Windows.Input.Key.Up
				&& e.Key != System.Windows.Input.Key.Down)
			{
				// Marks the key handled before searching, so the list's default key processing
				// does not also act on it.
				e.Handled = true;
				// Successive Shift keys extend the word. For example, Shift+A then Shift+B
				// searches for "AB", compared in lowercase.
				if (_incrementalWord != string.Empty)
				{
					_incrementalWord += e.Key.ToString();
				}
				else
				{
					_incrementalWord = e.Key.ToString();
				}
				// The search starts one row after the current selection, or at row 1 when nothing
				// is selected. On the last row there is no next row, so the search starts on that
				// row itself.
				int Index = this.SelectedIndex;
				if (Index < 0)
				{
					Index = 0;
				}
				// Starting just past the selection lets repeated presses move to the next matching
				// row instead of staying on the current one.
				if (Index < _models.Count - 1)
				{
					Index++;
				}
				// The search runs in up to four passes: prefix matches from the start point to the
				// end, then from the top, then substring matches in the same two ranges. The first
				// hit is selected and the method returns.
				for (int i = Index; i < _models.Count; i++)
				{
					if (_models[i].CurrentName.ToLower().StartsWith(_incrementalWord.ToLower()))
					{
						SetSelectItem(_models[i]);
						return;
					}
				}
				for (int i = 0; i < Index; i++)
				{
					if (_models[i].CurrentName.ToLower().StartsWith(_incrementalWord.ToLower()))
					{
						SetSelectItem(_models[i]);
						return;
					}
				}
				// Substring passes run only when no row starts with the word, so prefix matches
				// always take priority.
				for (int i = Index; i < _models.Count; i++)
				{
					if (_models[i].CurrentName.ToLower().Contains(_incrementalWord.ToLower()))
					{
						SetSelectItem(_models[i]);
						return;
					}
				}
				for (int i = 0; i < Index; i++)
				{
					if (_models[i].CurrentName.ToLower().Contains(_incrementalWord.ToLower()))
					{
						SetSelectItem(_models[i]);
						return;
					}
				}
			}
			else
			{
				// Any key that is not part of a Shift search ends the current search word.
				_incrementalWord = string.Empty;
			}
			// A Shift search with no match falls through to this switch as well, so Shift+X with
			// no hit still reaches the X case.
			switch (e.Key)
			{
				case System.Windows.Input.Key.X:
					SetMultiSelectItem();
					break;
				case System.Windows.Input.Key.Space:
				case System.Windows.Input.Key.D5:
				case System.Windows.Input.Key.NumPad5:
					// Space, 5 and NumPad5 act like a double-click on the focused row and pass its
					// Filename, which is empty when there is no focused or selected row.
					if (FileDoubleClicked != null)
					{
						FileDoubleClicked(this, FocusedFile);
					}
					break;
			}
		}

		/// <summary>
		/// Translates a header click into a SortKey. Assigning SortKey runs the sort and keeps the
		/// selection.
		/// </summary>
		private void RenameListView_ColumnHeaderClicked(object sender, ColumnData data, bool ascending)
		{
			// The Edited column is the only one built with empty header text.
			if (data.HeaderText == string.Empty)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.IsEdited;
				}
				else
				{
					SortKey = RenameSortKey.IsEditedDescending;
				}
			}
			else if (data.HeaderText == RenameConfig.CurrentNameHeaderText)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.CurrentName;
				}
				else
				{
					SortKey = RenameSortKey.CurrentNameDescending;
				}
			}
			else if (data.HeaderText == RenameConfig.NewNameHeaderText)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.NewName;
				}
				else
				{
					SortKey = RenameSortKey.NewNameDescending;
				}
			}
			else if (data.HeaderText == RenameConfig.SizeHeaderText)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.Size;
				}
				else
				{
					SortKey = RenameSortKey.SizeDescending;
				}
			}
			else if (data.HeaderText == RenameConfig.TypeHeaderText)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.Type;
				}
				else
				{
					SortKey = RenameSortKey.TypeDescending;
				}
			}
			else if (data.HeaderText == RenameConfig.DateHeaderText)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.Date;
				}
				else
				{
					SortKey = RenameSortKey.DateDescending;
				}
			}
			else if (data.HeaderText == RenameConfig.FilenameHeaderText)
			{
				if (ascending)
				{
					SortKey = RenameSortKey.Filename;
				}
				else
				{
					SortKey = RenameSortKey.FilenameDescending;
				}
			}
		}

		/// <summary>
		/// Setting Effects to None on DragEnter means this list refuses drops.
		/// </summary>
		private void RenameListView_DragEnter(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.None;
		}

		/// <summary>
		/// Setting the same key again does nothing, so clicking a header only re-sorts when the key
		/// actually changes.
		/// </summary>
		public RenameSortKey SortKey
		{
			get
			{
				return _sortKey;
			}
			set
			{
				if (_sortKey != value)
				{
					// The backup runs before the sort because Sort clears _models, which drops the
					// selection, and RestoreSelectedItems reapplies it afterwards.
					BackupSelectedItems();
					_sortKey = value;
					Sort();
					RestoreSelectedItems();
				}
			}
		}

		/// <summary>
		/// Returns the first entry of SelectedItems, or null when nothing is selected.
		/// </summary>
		public RenameModel SelectedModel
		{
			get
			{
				if (this.SelectedItems.Count != 0)
				{
					return this.SelectedItems[0] as RenameModel;
				}
				return null;
			}
		}

		/// <summary>
		/// Builds a new collection on every read, so changes to the result do not affect the list's
		/// rows or selection.
		/// </summary>
		public RenameModelCollection SelectedModels
		{
			get
			{
				RenameModelCollection Models = new RenameModelCollection();
				foreach (var item in this.SelectedItems)
				{
					RenameModel model = item as RenameModel;
					if (model != null)
					{
						Models.Add(model);
					}
				}
				return Models;
			}
		}

		/// <summary>
		/// Prefers the focused row's Filename and falls back to the first selected row. Returns an
		/// empty string when neither gives a RenameModel.
		/// </summary>
		public string FocusedFile
		{
			get
			{
				if (FocusedItem != null)
				{
					RenameModel model = FocusedItem.Content as RenameModel;
					if (model != null)
					{
						return model.Filename;
					}
					else
					{
						return string.Empty;
					}
				}
				else
				{
					if (SelectedModel != null)
					{
						return SelectedModel.Filename;
					}
					else
					{
						return string.Empty;
					}
				}
			}
		}

		/// <summary>
		/// Returns the first selected row's Filename, or an empty string when nothing is selected.
		/// </summary>
		public string SelectedFile
		{
			get
			{
				if (SelectedModel != null)
				{
					return SelectedModel.Filename;
				}
				else
				{
					return string.Empty;
				}
			}
		}

		/// <summary>
		/// Returns a new list of Filename values in SelectedItems order, skipping entries that are
		/// not RenameModel rows.
		/// </summary>
		public List<string> SelectedFiles
		{
			get
			{
				List<string> Files = new List<string>();
				foreach (var item in this.SelectedItems)
				{
					RenameModel model = item as RenameModel;
					if (model != null)
					{
						Files.Add(model.Filename);
					}
				}
				return Files;
			}
		}

		/// <summary>
		/// Passes the clicked row's Filename to FileDoubleClicked subscribers, if there are any.
		/// </summary>
		private void RenameListView_ListViewItemDoubleClicked(object sender, ListViewItem item, MouseButtonEventArgs e)
		{
			var model = item.Content as RenameModel;
			if (model != null && FileDoubleClicked != null)
			{
				FileDoubleClicked(this, model.Filename);
			}
		}

		/// <summary>
		/// Starts an outbound file drag carrying the dragged rows' Filename values in FileDrop
		/// format. DoDragDrop does not return until the drop ends.
		/// </summary>
		private void RenameListView_ListViewItemDragStarting(object sender, System.Collections.IList items)
		{
			var Items = from RenameModel x in items select x.Filename;
			List<string> models = new List<string>();
			foreach (var Item in Items)
			{
				models.Add(Item);
			}
			DataObject Data = new DataObject(DataFormats.FileDrop, models.ToArray());
			DragDropEffects DropEffect = DragDrop.DoDragDrop(this, Data, DragDropEffects.Copy | DragDropEffects.Move);
		}

		/// <summary>
		/// A non-null items list opens the shell context menu for the selected rows. A null list
		/// means the click landed on no item.
		/// </summary>
		private void RenameListView_ListViewItemRightMouseUp(object sender, System.Collections.IList items)
		{
			if (items != null)
			{
				// Mouse position is converted to screen coordinates, then truncated to integers
				// for the System.Drawing.Point the shell menu takes.
				var mousePosOnForm = this.PointToScreen(Mouse.GetPosition(this));
				var mousePos = new System.Drawing.Point((int)mousePosOnForm.X, (int)mousePosOnForm.Y);
				ShellContextMenu Menu = new ShellContextMenu();
				Menu.ShowContextMenu(this.SelectedItems, mousePos);
			}
			else
			{
				// Focus is taken before raising the event, so the list has focus when subscribers
				// handle the empty-area click.
				if (this.MouseRightButtonUpWithNoSelection != null)
				{
					this.Focus();
					this.MouseRightButtonUpWithNoSelection(this, null);
				}
			}
		}

		/// <summary>
		/// Every selection change recomputes all previews. This lets the current rename mode follow
		/// the selection without another SetMode call.
		/// </summary>
		private void RenameListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			Update();
		}

		#endregion
	}
}
