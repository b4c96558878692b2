/*
 * Shows the logical drives as a tree of DirectoryDataModel items, with the hierarchy coming from
 * each model's ChildDirectories, and reports a chosen folder through PathSelected. The constructor
 * builds the item template in code, hooks expand, collapse, selection, key and focus handlers, and
 * then fills _models through GetDrives. Focus handlers keep _hasFocus in step with keyboard focus
 * and mirror it into the selected model's IsActive. IsShowHidden is pushed down to every root
 * model. _updateCount tracks folder loads in progress so that the wait cursor stays up until the
 * last one ends.
 */
using System.Windows.Controls;
using WpfLibrary.CustomControls;
using System.Windows;
using System.Windows.Data;
using WpfLibrary.Models;
using System.Windows.Media;
using WpfLibrary.Components;
using System.Windows.Input;
using System.IO;

namespace WpfLibrary.CustomControls {
	public class ExplorerTreeView : TreeView {
		#region イベントなどの定義
		/// <summary>
		/// Receives the DirectoryName of the chosen model.
		/// </summary>
		public delegate void PathSelectedHandler(object sender, string path);

		public event PathSelectedHandler PathSelected;
		#endregion

		#region プロパティの定義
		// 現在選択されているパス ( 文字列で返す )
		public string SelectedPath {
			// Gives an empty string when nothing is selected, otherwise the selected model's
			// DirectoryName.
			get {
				if (this.SelectedItem == null) {
					return string.Empty;
				}
				return (this.SelectedItem as DirectoryDataModel).DirectoryName;
			}
		}

		// 現在フォーカスが当たっているかどうかの bool 値
		private bool _hasFocus = false;
		public bool HasFocus {
			get {
				return _hasFocus;
			}
			// Acts only on a real change, so setting the same value twice does not toggle IME or
			// IsActive again.
			set {
				if (_hasFocus != value) {
					_hasFocus = value;
					// フォーカスが当たっている場合は、選択状態の表示を有効に
					if (_hasFocus) {
						if (this.SelectedItem != null) {
							(this.SelectedItem as DirectoryDataModel).IsActive = true;
						}
						// 日本語入力をオフに、これでエクスプローラでの文字入力の検索とかが可能に
						InputMethod.Current.ImeState = InputMethodState.Off;
					} else {
						if (this.SelectedItem != null) {
							(this.SelectedItem as DirectoryDataModel).IsActive = false;
						}
					}
				}
			}
		}

		// 隠しファイルの表示/非表示を設定するプロパティ
		private bool _isShowHidden = false;
		public bool IsShowHidden {
			get {
				return _isShowHidden;
			}
			// Roots built later by GetDrives take the current value there, so both paths keep all
			// root models in agreement.
			set {
				if (_isShowHidden != value) {
					_isShowHidden = value;
					foreach (DirectoryDataModel model in _models) {
						model.IsShowHidden = _isShowHidden;
					}
				}
			}
		}
		#endregion

		#region フィールドの定義
		private DirectoryDataModelCollection _models = new DirectoryDataModelCollection();	// データを登録するモデルリスト
		/// <summary>
		/// Goes up by one when a folder update starts and down by one when it ends. The count is
		/// zero only when no update is pending.
		/// </summary>
		private int _updateCount = 0;	// データ取得した回数を記録するフィールド
		#endregion

		#region メソッドの定義
		/// <summary>
		/// SetView must run before ItemsSource is set so that the drive models render with the
		/// custom template. GetDrives comes last and fills the now-bound collection.
		/// </summary>
		public ExplorerTreeView() {
			SetView();

			// TreeViewItemのスタイルを登録する
			Style itemContainerStyle = new Style();
			itemContainerStyle.TargetType = typeof(TreeViewItem);
			// Because the handlers are attached through the container style, each generated
			// TreeViewItem raises them without a per-item subscription.
			itemContainerStyle.Setters.Add(new EventSetter(TreeViewItem.ExpandedEvent, new RoutedEventHandler(TreeViewItem_Expanded)));
			itemContainerStyle.Setters.Add(new EventSetter(TreeViewItem.CollapsedEvent, new RoutedEventHandler(TreeViewItem_Collapsed)));
			this.ItemContainerStyle = itemContainerStyle;
			this.ItemsSource = _models;
			this.SelectedItemChanged += ExplorerTreeView_SelectedItemChanged;
			this.PreviewKeyDown += ExplorerTreeView_PreviewKeyDown;
			this.PreviewGotKeyboardFocus += ExplorerTreeView_PreviewGotKeyboardFocus;
			this.LostFocus += ExplorerTreeView_LostFocus;
			this.IsKeyboardFocusWithinChanged += ExplorerTreeView_IsKeyboardFocusWithinChanged;
			GetDrives();
		}

		#region ビュー部分の作成メソッド
		private void SetView() {
			// TreeView の余白などを埋めるため、マウスダウンも対象にする
			FrameworkElementFactory ff1 = new FrameworkElementFactory(typeof(Border));
			ff1.SetValue(Border.PaddingProperty, new Thickness(2, 0, 2, 0));
			// The negative margin cancels the padding, so the outer border fills the row edge to
			// edge. With its white background, it catches clicks across that whole area.
			ff1.SetValue(Border.MarginProperty, new Thickness(-2, 0, -2, 0));
			ff1.SetValue(Border.BorderThicknessProperty, new Thickness(1));
			ff1.SetValue(Border.SnapsToDevicePixelsProperty, true);
			ff1.SetValue(Border.BackgroundProperty, Brushes.White);
			ff1.SetValue(Border.BorderBrushProperty, Brushes.White);
			ff1.AddHandler(Border.MouseLeftButtonDownEvent, new MouseButtonEventHandler(TreeViewItem_MouseLeftButtonDown));
			ff1.AddHandler(Border.MouseRightButtonUpEvent, new MouseButtonEventHandler(TreeViewItem_MouseRightButtonUp));

			FrameworkElementFactory ff2 = new FrameworkElementFactory(typeof(Border));
			ff2.Name = "Border";	// マウスオーバー時に Border 要素の Backgroup と BorderBrush を設定しなおすため、Name を設定しておく
			ff2.SetValue(Border.PaddingProperty, new Thickness(2, 0.5, 0, 0.5));
			ff2.SetValue(Border.BorderThicknessProperty, new Thickness(1));
			ff2.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
			ff2.SetValue(Border.SnapsToDevicePixelsProperty, true);
			// With Tag set to true here, this inner border never matches the trigger's Tag-is-null
			// condition itself.
			ff2.SetValue(Border.TagProperty, true);
			ff2.SetBinding(Border.BackgroundProperty, new Binding("BackgroundBrush"));
			ff2.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush"));
			ff1.AppendChild(ff2);

			// マウスオーバー時の背景などの設定
			MultiTrigger trigger = new MultiTrigger();
			trigger.Conditions.Add(new Condition(Border.IsMouseOverProperty, true));
			trigger.Conditions.Add(new Condition(Border.TagProperty, null));
			// The setters address the inner border by its name. While both conditions hold, they
			// override its bound brushes with the hover brushes from CustomListView.Config.
			trigger.Setters.Add(new Setter(Border.BackgroundProperty, CustomListView.Config.HoverBackgroundBrush, "Border"));
			trigger.Setters.Add(new Setter(Border.BorderBrushProperty, CustomListView.Config.HoverBorderBrush, "Border"));

			FrameworkElementFactory ff3 = new FrameworkElementFactory(typeof(StackPanel));
			ff3.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
			ff2.AppendChild(ff3);

			// アイコンを表示する Image
			FrameworkElementFactory ff4 = new FrameworkElementFactory(typeof(Image));
			ff4.SetBinding(Image.SourceProperty, new Binding("Icon"));
			ff4.SetValue(Image.WidthProperty, 16.0);
			ff4.SetValue(Image.HeightProperty, 16.0);
			ff3.AppendChild(ff4);

			// 名前を表示する TextBlock
			FrameworkElementFactory ff5 = new FrameworkElementFactory(typeof(TextBlock));
			ff5.SetBinding(TextBlock.TextProperty, new Binding("DisplayName"));
			ff5.SetValue(TextBlock.ForegroundProperty, Brushes.Black);
			ff5.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
			ff5.SetValue(Grid.MarginProperty, new Thickness(2, 0, 0, 0));
			ff3.AppendChild(ff5);

			// TreeView アイテムの外見を設定
			HierarchicalDataTemplate template1 = new HierarchicalDataTemplate();
			template1.DataType = typeof(DirectoryDataModel);
			// Binding ChildDirectories reuses this same template at every depth, so nested folders
			// look like the roots.
			template1.ItemsSource = new Binding("ChildDirectories");
			template1.VisualTree = ff1;
			template1.Triggers.Add(trigger);

			this.ItemTemplate = template1;
		}
		#endregion

		/// <summary>
		/// 内部データリストを更新します
		/// </summary>
		public void GetDrives() {
			// Clears first, so a repeated call rebuilds the roots instead of adding duplicates. On
			// a machine with C: and D:, this gives two models built from "C:\" and "D:\".
			_models.Clear();
			string[] drives = Directory.GetLogicalDrives();
			for (int i = 0; i < drives.Length; i++) {
				string drive = drives[i];
				DirectoryDataModel model = new DirectoryDataModel(drive);
				model.IsShowHidden = _isShowHidden;
				_models.Add(model);
			}
		}
		#endregion

		#region イベントコントローラの呼び出し
		public void TreeViewItem_Expanded(object sender, RoutedEventArgs e) {
			// TreeView のアイテムが展開されたときに、その中に含まれるフォルダ ( Child... ) を取得する
			TreeViewItem treeViewItem = sender as TreeViewItem;
			if (treeViewItem != null) {
				DirectoryDataModel model = treeViewItem.Header as DirectoryDataModel;
				if (model != null) {
					if (!model.HasChildDirectories) {
					}
					// TreeView のアイコンの表示をフォルダの Open/Close アイコンに変更する
					model.IsOpened = true;
				}
			}
		}

		/// <summary>
		/// Sets IsOpened back to false so the item shows its closed state again.
		/// </summary>
		public void TreeViewItem_Collapsed(object sender, RoutedEventArgs e) {
			// 展開状態を解除する
			TreeViewItem treeViewItem = sender as TreeViewItem;
			if (treeViewItem != null) {
				DirectoryDataModel model = treeViewItem.Header as DirectoryDataModel;
				if (model != null) {
					model.IsOpened = false;
				}
			}
		}

		private void model_ChildDirectoriesUpdated(DirectoryDataModel model) {
			// 更新が終わると、イベントを削除
			model.ChildDirectoriesUpdating -= model_ChildDirectoriesUpdating;
			model.ChildDirectoriesUpdated -= model_ChildDirectoriesUpdated;
			// Example: two folders start loading, so the count goes 0→1 (wait cursor) →2. The
			// first finishes (1) and the cursor stays; the second finishes (0) and the cursor is
			// reset to null.
			_updateCount--;

			// すべてのフォルダの更新が終わると、カーソルを元に戻す
			if (_updateCount == 0) {
				this.Cursor = null;
			}
		}

		private void model_ChildDirectoriesUpdating(DirectoryDataModel model) {
			// 更新の始まりに、最初のフォルダの更新のときだけ、カーソルを変える
			if (_updateCount == 0) {
				this.Cursor = Cursors.Wait;
			}
			// どんなときでも更新カウントを進めます...
			_updateCount++;
		}

		#region ツリーが常にフォーカスされていない状態に設定
		/// <summary>
		/// Runs before focus arrives, so IsKeyboardFocusWithin still being false means focus is
		/// coming from outside the tree. Moves between items inside the tree are ignored. It writes
		/// _hasFocus directly with the same effects as the HasFocus setter.
		/// </summary>
		private void ExplorerTreeView_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) {
			// ツリー内でフォーカスが移動[無し]の状態で、
			if (IsKeyboardFocusWithin == false && _hasFocus == false) {
				_hasFocus = true;

				// 選択状態の表示を有効に
				if (this.SelectedItem != null) {
					(this.SelectedItem as DirectoryDataModel).IsActive = true;
				}
				// 日本語入力をオフに、これでエクスプローラでの文字入力の検索とかが可能に
				InputMethod.Current.ImeState = InputMethodState.Off;
			}
		}

		/// <summary>
		/// LostFocus bubbles up from items as focus moves within the tree, so the state is cleared
		/// only when no descendant keeps keyboard focus.
		/// </summary>
		private void ExplorerTreeView_LostFocus(object sender, RoutedEventArgs e) {
			// TreeView にフォーカスが残っていない状態で
			if (this.IsKeyboardFocusWithin == false) {
				_hasFocus = false;
				if (this.SelectedItem != null) {
					(this.SelectedItem as DirectoryDataModel).IsActive = false;
				}
			}
		}

		private void ExplorerTreeView_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e) {
			// Clears the state only when focus has left the tree while the main window is not
			// active.
			if (((bool)e.NewValue) == false && Application.Current.MainWindow.IsActive == false) {
				_hasFocus = false;
				if (this.SelectedItem != null) {
					(this.SelectedItem as DirectoryDataModel).IsActive = false;
				}
			}
		}
		#endregion

		/// <summary>
		/// Copies the selection into each model's IsSelected so the models know which one is
		/// current: the old item is cleared and the new one is set.
		/// </summary>
		private void ExplorerTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
			// ツリーの項目の選択状態を記憶する
			DirectoryDataModel model;
			if (e.OldValue != null) {
				model = e.OldValue as DirectoryDataModel;
				if (model != null) {
					model.IsSelected = false;
				}
			}
			if (e.NewValue != null) {
				model = e.NewValue as DirectoryDataModel;
				if (model != null) {
					model.IsSelected = true;
				}
			}
		}

		/// <summary>
		/// Enter キーが押されたときは選択中のパスを通知する
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ExplorerTreeView_PreviewKeyDown(object sender, KeyEventArgs e) {
			// The event is not marked handled, so the Enter key still reaches the TreeView
			// afterwards.
			if (e.Key == Key.Return) {
				if (this.SelectedItem != null && PathSelected != null) {
					PathSelected(this, (this.SelectedItem as DirectoryDataModel).DirectoryName);
				}
			}
		}

		private void TreeViewItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			// The sender is the outer border from the item template. The owning TreeViewItem is
			// looked up from it so its Header, the model, can be read.
			TreeViewItem treeViewItem = Utility.GetDependencyObjectFromVisualTree(sender as DependencyObject, typeof(TreeViewItem)) as TreeViewItem;
			if (treeViewItem != null) {
				DirectoryDataModel model = treeViewItem.Header as DirectoryDataModel;
				if (model != null && PathSelected != null) {
					PathSelected(this, model.DirectoryName);
				}
			}
		}

		private void TreeViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e) {
		}
		#endregion
	}
}
