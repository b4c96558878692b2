/*
 * Holds a playlist of sound-file models in a WPF list view, loads and saves it as XML, and lets
 * the user sort, reorder by drag, add, delete, copy and open entries. A nested static config class
 * builds one shared column set and keeps each column's width and visibility in static fields,
 * which two event handlers update when the user changes a column. Each view binds its ItemsSource
 * to its own model collection, takes the shared columns in its constructor, then loads its
 * playlist file. Added files go through a BackgroundWorker: paths are queued in one list, moved to
 * a processing list, turned into models on the worker thread and added to the collection on the UI
 * thread through progress reports. The completion handler restarts the worker when more paths were
 * queued during a run.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using System.ComponentModel;

using WpfLibrary.Components;
using WpfLibrary.Components.AudioInfo;
using WpfLibrary.Converters;
using WpfLibrary.Models;

namespace WpfLibrary.CustomControls
{
	/// <summary>
	/// Builds on CustomListView, whose column data, selection helpers, focused item and drag/drop
	/// events are used throughout. The class itself owns the model collection, the play-order
	/// history, the dirty flag for saving and the worker that loads added files.
	/// </summary>
	public class PlayListView : CustomListView
	{
		//----------------------------------------------------------------------------

		#region PlayListViewConfig

		public static class PlayListViewConfig
		{
			/// <summary>
			/// Static field initializers run before this body, so ColumnDatas already exists when
			/// the handlers are attached. Attaching them before UpdateColumnDatas means later width
			/// and visibility changes on the built columns are written back into the static fields,
			/// so a later rebuild keeps the user's layout.
			/// </summary>
			static PlayListViewConfig()
			{
				ColumnDatas.HeaderWidthChanged += new CustomListView.ColumnDataCollection.ColumnDataChangedHandler(ColumnDatas_HeaderWidthChanged);
				ColumnDatas.HeadeVisibleChanged += new CustomListView.ColumnDataCollection.ColumnDataChangedHandler(ColumnDatas_HeadeVisibleChanged);

				// Builds the initial columns from the default field values declared below.
				UpdateColumnDatas();
			}

			#region Setting

			public static string PlaylistExtention = ".xml";
			/// <summary>
			/// Written as the Version attribute on the Playlist root element by Save; Load does not
			/// read it back.
			/// </summary>
			public static string PlaylistVersion = "1.0";

			/// <summary>
			/// One collection shared by every PlayListView, since each constructor assigns this
			/// same object to its own ColumnDatas; all views therefore see the same columns, widths
			/// and visibility.
			/// </summary>
			public static CustomListView.ColumnDataCollection ColumnDatas = new CustomListView.ColumnDataCollection();

			/// <summary>
			/// Header texts are also the keys that the width, visibility and header-click handlers
			/// match on. Two columns must therefore never share a text, and changing a text after
			/// the columns are built needs another UpdateColumnDatas call, or the handlers stop
			/// matching the built columns.
			/// </summary>
			public static string TitleHeaderText = "Title";
			public static string TimeHeaderText = "Time";
			public static string ArtistHeaderText = "Artist";
			public static string AlbumArtistHeaderText = "Album Artist";
			public static string AlbumHeaderText = "Album";
			public static string YearHeaderText = "Year";
			public static string CommentHeaderText = "Comment";
			public static string GenreHeaderText = "Genre";
			public static string ComposerHeaderText = "Composer";
			public static string TrackHeaderText = "Track";
			public static string DiscHeaderText = "Disc";
			public static string ChannelHeaderText = "Channel";
			public static string BitHeaderText = "Bit";
			public static string RateHeaderText = "Rate";
			public static string BitrateHeaderText = "Bitrate";
			public static string LoopPointHeaderText = "Loop Point";

			/// <summary>
			/// Widths used when a column is built; ColumnDatas_HeaderWidthChanged keeps them in
			/// step with the user's resizing so a rebuild restores the current widths.
			/// </summary>
			public static double TitleHeaderWidth = 120;
			public static double TimeHeaderWidth = 120;
			public static double ArtistHeaderWidth = 120;
			public static double AlbumArtistHeaderWidth = 120;
			public static double AlbumHeaderWidth = 120;
			public static double YearHeaderWidth = 120;
			public static double CommentHeaderWidth = 120;
			public static double GenreHeaderWidth = 120;
			public static double ComposerHeaderWidth = 120;
			public static double TrackHeaderWidth = 120;
			public static double DiscHeaderWidth = 120;
			public static double ChannelHeaderWidth = 120;
			public static double BitHeaderWidth = 120;
			public static double RateHeaderWidth = 120;
			public static double BitrateHeaderWidth = 120;
			public static double LoopPointHeaderWidth = 120;

			/// <summary>
			/// There is no flag for the title column, because UpdateColumnDatas builds it with
			/// EnableHidden false and IsVisible true.
			/// </summary>
			public static bool TimeHeaderVisible = true;
			public static bool ArtistHeaderVisible = true;
			public static bool AlbumArtistHeaderVisible = false;
			public static bool AlbumHeaderVisible = true;
			public static bool YearHeaderVisible = false;
			public static bool CommentHeaderVisible = false;
			public static bool GenreHeaderVisible = false;
			public static bool ComposerHeaderVisible = false;
			public static bool TrackHeaderVisible = false;
			public static bool DiscHeaderVisible = false;
			public static bool ChannelHeaderVisible = false;
			public static bool BitHeaderVisible = false;
			public static bool RateHeaderVisible = false;
			public static bool BitrateHeaderVisible = false;
			public static bool LoopPointHeaderVisible = false;

			/// <summary>
			/// Columns describing the file itself rather than its tags; they are built after the
			/// tag and audio columns and all start hidden.
			/// </summary>
			public static string FilenameHeaderText = "Filename";
			public static string SizeHeaderText = "Size";
			public static string TypeHeaderText = "Type";
			public static string DateHeaderText = "Date Modified";

			public static double FilenameHeaderWidth = 120;
			public static double SizeHeaderWidth = 120;
			public static double TypeHeaderWidth = 120;
			public static double DateHeaderWidth = 120;

			public static bool FilenameHeaderVisible = false;
			public static bool SizeHeaderVisible = false;
			public static bool TypeHeaderVisible = false;
			public static bool DateHeaderVisible = false;
			#endregion

			/// <summary>
			/// Copies a column's visibility into the matching static flag by comparing header
			/// texts. A header text that matches no field changes nothing, and the title column has
			/// no branch since it cannot be hidden.
			/// </summary>
			private static void ColumnDatas_HeadeVisibleChanged(CustomListView sender, CustomListView.ColumnData data)
			{
				// A null argument sets every hideable flag to true at once; the ColumnData objects
				// themselves are not touched here.
				if (data == null)
				{
					TimeHeaderVisible = true;
					ArtistHeaderVisible = true;
					AlbumArtistHeaderVisible = true;
					AlbumHeaderVisible = true;
					YearHeaderVisible = true;
					CommentHeaderVisible = true;
					GenreHeaderVisible = true;
					ComposerHeaderVisible = true;
					TrackHeaderVisible = true;
					DiscHeaderVisible = true;
					ChannelHeaderVisible = true;
					BitHeaderVisible = true;
					RateHeaderVisible = true;
					BitrateHeaderVisible = true;
					LoopPointHeaderVisible = true;
					FilenameHeaderVisible = true;
					SizeHeaderVisible = true;
					TypeHeaderVisible = true;
					DateHeaderVisible = true;
				}
				else
				{
					// The else-if chain stops at the first header text that matches, so only the
					// first of two equal texts would ever be updated.
					if (data.HeaderText == TimeHeaderText)
					{
						TimeHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == ArtistHeaderText)
					{
						ArtistHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == AlbumArtistHeaderText)
					{
						AlbumArtistHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == AlbumHeaderText)
					{
						AlbumHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == YearHeaderText)
					{
						YearHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == CommentHeaderText)
					{
						CommentHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == GenreHeaderText)
					{
						GenreHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == ComposerHeaderText)
					{
						ComposerHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == TrackHeaderText)
					{
						TrackHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == DiscHeaderText)
					{
						DiscHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == ChannelHeaderText)
					{
						ChannelHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == BitHeaderText)
					{
						BitHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == RateHeaderText)
					{
						RateHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == BitrateHeaderText)
					{
						BitrateHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == LoopPointHeaderText)
					{
						LoopPointHeaderVisible = data.IsVisible;
					}
					else if (data.HeaderText == FilenameHeaderText)
					{
						FilenameHeaderVisible = data.IsVisible;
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
				}
			}

			/// <summary>
			/// Same header-text matching as the visibility handler, but it includes Title because
			/// the title column can be resized even though it cannot be hidden. The data argument
			/// must be non-null, as its HeaderText is read directly.
			/// </summary>
			private static void ColumnDatas_HeaderWidthChanged(CustomListView sender, CustomListView.ColumnData data)
			{
				if (data.HeaderText == TitleHeaderText)
				{
					TitleHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == TimeHeaderText)
				{
					TimeHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == ArtistHeaderText)
				{
					ArtistHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == AlbumArtistHeaderText)
				{
					AlbumArtistHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == AlbumHeaderText)
				{
					AlbumHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == YearHeaderText)
				{
					YearHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == CommentHeaderText)
				{
					CommentHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == GenreHeaderText)
				{
					GenreHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == ComposerHeaderText)
				{
					ComposerHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == TrackHeaderText)
				{
					TrackHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == DiscHeaderText)
				{
					DiscHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == ChannelHeaderText)
				{
					ChannelHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == BitHeaderText)
				{
					BitHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == RateHeaderText)
				{
					RateHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == BitrateHeaderText)
				{
					BitrateHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == LoopPointHeaderText)
				{
					LoopPointHeaderWidth = data.HeaderWidth;
				}
				else if (data.HeaderText == FilenameHeaderText)
				{
					FilenameHeaderWidth = data.HeaderWidth;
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
			}

			/// <summary>
			/// Rebuilds the shared column set from the current static fields. The order of the Add
			/// calls is the column order, which differs from the field order: Loop Point is added
			/// after Disc and before Channel, and the four file columns come last.
			/// </summary>
			public static void UpdateColumnDatas()
			{
				// Clearing first keeps repeated calls from stacking duplicate columns.
				ColumnDatas.Clear();

				var titleColumn = new CustomListView.ColumnData();
				titleColumn.HeaderText = TitleHeaderText;
				titleColumn.HeaderAlignment = HorizontalAlignment.Left;
				titleColumn.HeaderWidth = TitleHeaderWidth;
				// The title column cannot be hidden and is always shown, which is why no
				// TitleHeaderVisible flag exists.
				titleColumn.EnableHidden = false;
				titleColumn.IsVisible = true;
				titleColumn.Template = GetTitleTemplete();
				ColumnDatas.Add(titleColumn);

				var timeColumn = new CustomListView.ColumnData();
				timeColumn.HeaderText = TimeHeaderText;
				// Time, Loop Point, Channel, Bit, Rate, Bitrate and Size get right-aligned headers
				// to sit over their right-aligned cells; Year, Track and Disc keep left-aligned
				// headers although their cell text is right-aligned.
				timeColumn.HeaderAlignment = HorizontalAlignment.Right;
				timeColumn.HeaderWidth = TimeHeaderWidth;
				timeColumn.EnableHidden = true;
				timeColumn.IsVisible = TimeHeaderVisible;
				timeColumn.Template = GetTimeTemplete();
				ColumnDatas.Add(timeColumn);

				var artistColumn = new CustomListView.ColumnData();
				artistColumn.HeaderText = ArtistHeaderText;
				artistColumn.HeaderAlignment = HorizontalAlignment.Left;
				artistColumn.HeaderWidth = ArtistHeaderWidth;
				artistColumn.EnableHidden = true;
				artistColumn.IsVisible = ArtistHeaderVisible;
				artistColumn.Template = GetArtistTemplete();
				ColumnDatas.Add(artistColumn);

				var albumArtistColumn = new CustomListView.ColumnData();
				albumArtistColumn.HeaderText = AlbumArtistHeaderText;
				albumArtistColumn.HeaderAlignment = HorizontalAlignment.Left;
				albumArtistColumn.HeaderWidth = AlbumArtistHeaderWidth;
				albumArtistColumn.EnableHidden = true;
				albumArtistColumn.IsVisible = AlbumArtistHeaderVisible;
				albumArtistColumn.Template = GetAlbumArtistTemplete();
				ColumnDatas.Add(albumArtistColumn);

				var albumColumn = new CustomListView.ColumnData();
				albumColumn.HeaderText = AlbumHeaderText;
				albumColumn.HeaderAlignment = HorizontalAlignment.Left;
				albumColumn.HeaderWidth = AlbumHeaderWidth;
				albumColumn.EnableHidden = true;
				albumColumn.IsVisible = AlbumHeaderVisible;
				albumColumn.Template = GetAlbumTemplete();
				ColumnDatas.Add(albumColumn);

				var yearColumn = new CustomListView.ColumnData();
				yearColumn.HeaderText = YearHeaderText;
				yearColumn.HeaderAlignment = HorizontalAlignment.Left;
				yearColumn.HeaderWidth = YearHeaderWidth;
				yearColumn.EnableHidden = true;
				yearColumn.IsVisible = YearHeaderVisible;
				yearColumn.Template = GetYearTemplete();
				ColumnDatas.Add(yearColumn);

				var commentColumn = new CustomListView.ColumnData();
				commentColumn.HeaderText = CommentHeaderText;
				commentColumn.HeaderAlignment = HorizontalAlignment.Left;
				commentColumn.HeaderWidth = CommentHeaderWidth;
				commentColumn.EnableHidden = true;
				commentColumn.IsVisible = CommentHeaderVisible;
				commentColumn.Template = GetCommentTemplete();
				ColumnDatas.Add(commentColumn);

				var genreColumn = new CustomListView.ColumnData();
				genreColumn.HeaderText = GenreHeaderText;
				genreColumn.HeaderAlignment = HorizontalAlignment.Left;
				genreColumn.HeaderWidth = GenreHeaderWidth;
				genreColumn.EnableHidden = true;
				genreColumn.IsVisible = GenreHeaderVisible;
				genreColumn.Template = GetGenreTemplete();
				ColumnDatas.Add(genreColumn);

				var composerColumn = new CustomListView.ColumnData();
				composerColumn.HeaderText = ComposerHeaderText;
				composerColumn.HeaderAlignment = HorizontalAlignment.Left;
				composerColumn.HeaderWidth = ComposerHeaderWidth;
				composerColumn.EnableHidden = true;
				composerColumn.IsVisible = ComposerHeaderVisible;
				composerColumn.Template = GetComposerTemplete();
				ColumnDatas.Add(composerColumn);

				var trackColumn = new CustomListView.ColumnData();
				trackColumn.HeaderText = TrackHeaderText;
				trackColumn.HeaderAlignment = HorizontalAlignment.Left;
				trackColumn.HeaderWidth = TrackHeaderWidth;
				trackColumn.EnableHidden = true;
				trackColumn.IsVisible = TrackHeaderVisible;
				trackColumn.Template = GetTrackTemplete();
				ColumnDatas.Add(trackColumn);

				var discColumn = new CustomListView.ColumnData();
				discColumn.HeaderText = DiscHeaderText;
				discColumn.HeaderAlignment = HorizontalAlignment.Left;
				discColumn.HeaderWidth = DiscHeaderWidth;
				discColumn.EnableHidden = true;
				discColumn.IsVisible = DiscHeaderVisible;
				discColumn.Template = GetDiscTemplete();
				ColumnDatas.Add(discColumn);

				// Added here, before Channel, so Loop Point appears between Disc and Channel
				// rather than in its field order.
				var loopPointColumn = new CustomListView.ColumnData();
				loopPointColumn.HeaderText = LoopPointHeaderText;
				loopPointColumn.HeaderAlignment = HorizontalAlignment.Right;
				loopPointColumn.HeaderWidth = LoopPointHeaderWidth;
				loopPointColumn.EnableHidden = true;
				loopPointColumn.IsVisible = LoopPointHeaderVisible;
				loopPointColumn.Template = GetLoopPointTemplete();
				ColumnDatas.Add(loopPointColumn);

				var channelColumn = new CustomListView.ColumnData();
				channelColumn.HeaderText = ChannelHeaderText;
				channelColumn.HeaderAlignment = HorizontalAlignment.Right;
				channelColumn.HeaderWidth = ChannelHeaderWidth;
				channelColumn.EnableHidden = true;
				channelColumn.IsVisible = ChannelHeaderVisible;
				channelColumn.Template = GetChannelTemplete();
				ColumnDatas.Add(channelColumn);

				var bitColumn = new CustomListView.ColumnData();
				bitColumn.HeaderText = BitHeaderText;
				bitColumn.HeaderAlignment = HorizontalAlignment.Right;
				bitColumn.HeaderWidth = BitHeaderWidth;
				bitColumn.EnableHidden = true;
				bitColumn.IsVisible = BitHeaderVisible;
				bitColumn.Template = GetBitTemplete();
				ColumnDatas.Add(bitColumn);

				var rateColumn = new CustomListView.ColumnData();
				rateColumn.HeaderText = RateHeaderText;
				rateColumn.HeaderAlignment = HorizontalAlignment.Right;
				rateColumn.HeaderWidth = RateHeaderWidth;
				rateColumn.EnableHidden = true;
				rateColumn.IsVisible = RateHeaderVisible;
				rateColumn.Template = GetRateTemplete();
				ColumnDatas.Add(rateColumn);

				var bitrateColumn = new CustomListView.ColumnData();
				bitrateColumn.HeaderText = BitrateHeaderText;
				bitrateColumn.HeaderAlignment = HorizontalAlignment.Right;
				bitrateColumn.HeaderWidth = BitrateHeaderWidth;
				bitrateColumn.EnableHidden = true;
				bitrateColumn.IsVisible = BitrateHeaderVisible;
				bitrateColumn.Template = GetBitrateTemplete();
				ColumnDatas.Add(bitrateColumn);

				var filenameColumn = new CustomListView.ColumnData();
				filenameColumn.HeaderText = FilenameHeaderText;
				filenameColumn.HeaderAlignment = HorizontalAlignment.Left;
				filenameColumn.HeaderWidth = FilenameHeaderWidth;
				filenameColumn.EnableHidden = true;
				filenameColumn.IsVisible = FilenameHeaderVisible;
				// The filename column takes its template from GetNameTemplete.
				filenameColumn.Template = GetNameTemplete();
				ColumnDatas.Add(filenameColumn);

				var sizeColumn = new CustomListView.ColumnData();
				sizeColumn.HeaderText = SizeHeaderText;
				sizeColumn.HeaderAlignment = HorizontalAlignment.Right;
				sizeColumn.HeaderWidth = SizeHeaderWidth;
				sizeColumn.EnableHidden = true;
				sizeColumn.IsVisible = SizeHeaderVisible;
				sizeColumn.Template = GetSizeTemplete();
				ColumnDatas.Add(sizeColumn);

				var typeColumn = new CustomListView.ColumnData();
				typeColumn.HeaderText = TypeHeaderText;
				typeColumn.HeaderAlignment = HorizontalAlignment.Left;
				typeColumn.HeaderWidth = TypeHeaderWidth;
				typeColumn.EnableHidden = true;
				typeColumn.IsVisible = TypeHeaderVisible;
				typeColumn.Template = GetTypeTemplete();
				ColumnDatas.Add(typeColumn);

				var dateColumn = new CustomListView.ColumnData();
				dateColumn.HeaderText = DateHeaderText;
				dateColumn.HeaderAlignment = HorizontalAlignment.Left;
				dateColumn.HeaderWidth = DateHeaderWidth;
				dateColumn.EnableHidden = true;
				dateColumn.IsVisible = DateHeaderVisible;
				dateColumn.Template = GetDateTemplete();
				ColumnDatas.Add(dateColumn);
			}

			/// <summary>
			/// Builds the title cell in code with FrameworkElementFactory: a 16 by 16 status icon
			/// followed by the title text in a horizontal StackPanel. Both the icon and the text
			/// color are bound to the model's Status through converters, so the row's look follows
			/// the play status without any code here.
			/// </summary>
			private static DataTemplate GetTitleTemplete()
			{
				var iconElm = new FrameworkElementFactory(typeof(Image));
				{
					var source = new Binding("Status");
					source.Converter = new PlayIconConverter();
					iconElm.SetBinding(Image.SourceProperty, source);
					// WidthProperty, HeightProperty and MarginProperty are the FrameworkElement
					// dependency properties, reachable unqualified because the enclosing class
					// inherits them.
					iconElm.SetValue(WidthProperty, 16.0);
					iconElm.SetValue(HeightProperty, 16.0);
				}

				var titlebElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					titlebElm.SetBinding(TextBlock.TextProperty, new Binding("Title"));
					var foreground = new Binding("Status");
					// Only the title uses SoundFileColorTitleConverter; tag text columns use
					// SoundFileColorTagConverter and the technical and file columns use
					// SoundFileColorNormalConverter, all fed from Status.
					foreground.Converter = new SoundFileColorTitleConverter();
					titlebElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					// WordEllipsis cuts the text at a word boundary and adds an ellipsis when the
					// column is narrower than the title.
					titlebElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					// A 2-pixel left margin keeps the title text from touching the icon.
					titlebElm.SetValue(MarginProperty, new Thickness(2, 0, 0, 0));
				}

				var stackPanelElm = new FrameworkElementFactory(typeof(StackPanel));
				{
					stackPanelElm.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
					stackPanelElm.AppendChild(iconElm);
					stackPanelElm.AppendChild(titlebElm);
				}

				// The template returned is a new object per call, so each UpdateColumnDatas call
				// hands fresh templates to the rebuilt columns.
				return new DataTemplate()
				{
					VisualTree = stackPanelElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Duration is shown through TimeConverter rather than as the raw value, right-aligned,
			/// with the normal color converter.
			/// </summary>
			private static DataTemplate GetTimeTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					var source = new Binding("Duration");
					source.Converter = new TimeConverter();
					txtElm.SetBinding(TextBlock.TextProperty, source);
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// The artist text is bound without a converter and colored by
			/// SoundFileColorTagConverter, the converter shared by every tag text column: artist,
			/// album artist, album, year, comment, genre, composer, track and disc.
			/// </summary>
			private static DataTemplate GetArtistTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Artist"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the artist cell, bound to AlbumArtist.
			/// </summary>
			private static DataTemplate GetAlbumArtistTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("AlbumArtist"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the artist cell, bound to Album.
			/// </summary>
			private static DataTemplate GetAlbumTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Album"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Year, Track and Disc cells bind the model values without a converter but right-align
			/// the text, as for numbers.
			/// </summary>
			private static DataTemplate GetYearTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Year"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Comment text is trimmed at a word boundary like the other tag columns, so long
			/// comments show only their start.
			/// </summary>
			private static DataTemplate GetCommentTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Comment"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the artist cell, bound to Genre.
			/// </summary>
			private static DataTemplate GetGenreTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Genre"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the artist cell, bound to Composer.
			/// </summary>
			private static DataTemplate GetComposerTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Composer"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Track is right-aligned and tag-colored, like Year and Disc.
			/// </summary>
			private static DataTemplate GetTrackTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Track"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Disc is right-aligned and tag-colored, like Year and Track.
			/// </summary>
			private static DataTemplate GetDiscTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Disc"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorTagConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// ChannelCount, Bit, Rate, Bitrate and LoopPoint are bound with no text converter, so
			/// they show WPF's default string form of the model values, right-aligned and with the
			/// normal color converter.
			/// </summary>
			private static DataTemplate GetChannelTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("ChannelCount"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the channel cell, bound to Bit.
			/// </summary>
			private static DataTemplate GetBitTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Bit"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the channel cell, bound to Rate.
			/// </summary>
			private static DataTemplate GetRateTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Rate"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the channel cell, bound to Bitrate.
			/// </summary>
			private static DataTemplate GetBitrateTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Bitrate"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Same layout as the channel cell, bound to LoopPoint.
			/// </summary>
			private static DataTemplate GetLoopPointTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("LoopPoint"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}

				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// Wraps the filename text in a one-child horizontal StackPanel with the same 2-pixel
			/// margin as the title text, matching the title cell's layout without the icon.
			/// </summary>
			private static DataTemplate GetNameTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("Filename"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(MarginProperty, new Thickness(2, 0, 0, 0));
				}

				var stackPanelElm = new FrameworkElementFactory(typeof(StackPanel));
				{
					stackPanelElm.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
					stackPanelElm.AppendChild(txtElm);
				}

				return new DataTemplate()
				{
					VisualTree = stackPanelElm,
					DataType = typeof(SoundFileDataModel)
				};
			}

			/// <summary>
			/// FileSize is formatted by SizeConverter. Stretching the TextBlock across the cell
			/// lets TextAlignment.Right move the text to the cell's right edge instead of only
			/// within the text's own width.
			/// </summary>
			private static DataTemplate GetSizeTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					var source = new Binding("FileSize");
					source.Converter = new SizeConverter();
					txtElm.SetBinding(TextBlock.TextProperty, source);
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
					txtElm.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
					txtElm.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
				}
				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(FileDataModel)
				};
			}

			/// <summary>
			/// Binds TypeName with no converter, left-aligned.
			/// </summary>
			private static DataTemplate GetTypeTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					txtElm.SetBinding(TextBlock.TextProperty, new Binding("TypeName"));
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}
				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(FileDataModel)
				};
			}


			/// <summary>
			/// FileDate is formatted for display by DateConverter.
			/// </summary>
			private static DataTemplate GetDateTemplete()
			{
				var txtElm = new FrameworkElementFactory(typeof(TextBlock));
				{
					var source = new Binding("FileDate");
					source.Converter = new DateConverter();
					txtElm.SetBinding(TextBlock.TextProperty, source);
					var foreground = new Binding("Status");
					foreground.Converter = new SoundFileColorNormalConverter();
					txtElm.SetBinding(TextBlock.ForegroundProperty, foreground);
					txtElm.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.WordEllipsis);
				}
				return new DataTemplate()
				{
					VisualTree = txtElm,
					DataType = typeof(FileDataModel)
				};
			}
		}
		#endregion

		//----------------------------------------------------------------------------

		/// <summary>
		/// ファイル追加開始イベント
		/// </summary>
		public event EventHandler AddFileStart;
		/// <summary>
		/// ファイル追加終了リベント
		/// </summary>
		public event EventHandler AddFileFinished;
		/// <summary>
		/// 右クリック時のイベント（背景上）
		/// </summary>
		public event MouseButtonEventHandler MouseRightButtonUpWithNoSelection;

		//----------------------------------------------------------------------------

		/// <summary>
		/// プレイリスト名
		/// </summary>
		public string PlaylistName
		{
			// Strips folder and extension from the playlist path: for Lists\Rock.xml, GetFileName
			// gives Rock.xml and ChangeExtension with null gives Rock.
			get { return Path.ChangeExtension(Path.GetFileName(_filename), null); }
		}

		/// <summary>
		/// プレイリストのファイル名
		/// </summary>
		public string Filename
		{
			get { return _filename; }
			// Setting a new path renames the playlist on disk: the list is marked edited, written
			// to the new path, and the old file is deleted only when that save succeeds. If the
			// save fails, the old file stays where it was and the new path remains set.
			set
			{
				if (_filename != value)
				{
					var oldFilename = _filename;
					_filename = value;
					// Forcing the flag makes Save write even when nothing has changed, since Save
					// skips writing when the list is unedited and the target file already exists.
					_isEdited = true;

					if (Save())
					{
						if (File.Exists(oldFilename))
						{
							File.Delete(oldFilename);
						}
					}
				}
			}
		}

		/// <summary>
		/// プレイリストに追加されている曲のデータモデルリスト
		/// </summary>
		public SoundFileDataModelCollection Models
		{
			// Returns the same collection that is bound as ItemsSource; changes made through it do
			// not set the edited flag that Save checks.
			get { return _models; }
		}

		/// <summary>
		/// ソートキー
		/// </summary>
		public SoundFileSortKey SortKey
		{
			get { return _sortKey; }
			set
			{
				// A change is ignored while the worker is loading files, matching AllowSort being
				// off for the whole load. Setting the key it already has does nothing, so
				// re-sorting by the current key needs a different key in between.
				if (_sortKey != value && !_worker.IsBusy)
				{
					// Sort clears and refills _models, which drops the selection, so the selection
					// is saved before and reapplied after.
					BackupSelectedItems();
					_sortKey = value;
					Sort();
					RestoreSelectedItems();
				}
			}
		}

		/// <summary>
		/// 選択モデルを返す
		/// </summary>
		public SoundFileDataModel SelectedModel
		{
			get
			{
				// Returns the first entry of SelectedItems, or null when nothing is selected or
				// that entry is not a SoundFileDataModel.
				if (SelectedItems.Count != 0)
				{
					return SelectedItems[0] as SoundFileDataModel;
				}
				return null;
			}
		}

		/// <summary>
		/// 選択中のモデルリストを返す
		/// </summary>
		public SoundFileDataModelCollection SelectedModels
		{
			get
			{
				// Builds a new collection on each call and skips selected items that are not
				// sound-file models, so callers get a snapshot that later selection changes do not
				// alter.
				var models = new SoundFileDataModelCollection();
				foreach (var item in SelectedItems)
				{
					var model = item as SoundFileDataModel;
					if (model != null)
					{
						models.Add(model);
					}
				}
				return models;
			}
		}

		/// <summary>
		/// フォーカスを持っているファイル名を取得する
		/// </summary>
		public string FocusedFile
		{
			get
			{
				// The focused row wins over the selection: a focused row whose content is not a
				// sound-file model gives an empty string without falling back to the selection.
				// With no focused row, the first selected model's file name is used, and with
				// neither an empty string is returned.
				if (FocusedItem != null)
				{
					var model = FocusedItem.Content as SoundFileDataModel;
					if (model != null)
					{
						return model.Filename;
					}
					else
					{
						return string.Empty;
					}
				}
				else if (SelectedModel != null)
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
		/// 再生順リストを返す
		/// </summary>
		public List<SoundFileDataModel> PlayOrderList
		{
			// Returns the live list that SetPlayStatus appends to, in the order tracks were
			// started; ResetStatus and Delete remove entries from it.
			get { return _playOrderList; }
		}

		//----------------------------------------------------------------------------

		/// <summary>
		/// ソートキー
		/// </summary>
		public enum SoundFileSortKey
		{
			/// <summary>
			/// Each ascending key has a matching Descending member listed after the marker comment.
			/// The Sort overload handles each key by OrderBy or OrderByDescending on one model
			/// property.
			/// </summary>
			Title,
			Time,
			Artist,
			AlbumArtist,
			Year,
			Comment,
			Genre,
			Composer,
			Track,
			Disc,
			Channel,
			Bit,
			Rate,
			Bitrate,
			LoopPoint,
			Filename,
			Size,
			Type,
			Date,
			//
			TitleDescending,
			TimeDescending,
			ArtistDescending,
			AlbumArtistDescending,
			YearDescending,
			CommentDescending,
			GenreDescending,
			ComposerDescending,
			TrackDescending,
			DiscDescending,
			ChannelDescending,
			BitDescending,
			RateDescending,
			BitrateDescending,
			LoopPointDescending,
			FilenameDescending,
			SizeDescending,
			TypeDescending,
			DateDescending,
		}

		//----------------------------------------------------------------------------

		private string _incrementalWord = string.Empty;

		/// <summary>
		/// True only while DoDragDrop is running from this view, which lets the FileDrop handler
		/// tell an internal reorder from files dropped in from elsewhere.
		/// </summary>
		private bool _dragging = false;

		/// <summary>
		/// Builds models for added files off the UI thread; the constructor enables cancellation
		/// and progress reports on it.
		/// </summary>
		private BackgroundWorker _worker = new BackgroundWorker();
		/// <summary>
		/// Paths waiting for the next worker run; AddFiles appends here even while the worker is
		/// busy, and RunWorkerCompleted takes them as the next batch.
		/// </summary>
		private List<string> _fileList = new List<string>();
		/// <summary>
		/// Paths that the current worker run iterates; it is only refilled when no DoWork is
		/// running, so the worker never sees it change mid-loop.
		/// </summary>
		private List<string> _processList = new List<string>();

		/// <summary>
		/// Dirty flag: Save writes only when it is true or the file is missing, and a successful
		/// Load or Save clears it.
		/// </summary>
		private bool _isEdited = false;
		private string _filename = string.Empty;

		private SoundFileDataModelCollection _models = new SoundFileDataModelCollection();
		/// <summary>
		/// Starts as Title, but Load does not sort, so a loaded playlist keeps its file order until
		/// the key changes.
		/// </summary>
		private SoundFileSortKey _sortKey = SoundFileSortKey.Title;

		/// <summary>
		/// Models in the order they were started; a model played twice appears twice.
		/// </summary>
		private List<SoundFileDataModel> _playOrderList = new List<SoundFileDataModel>();

		//----------------------------------------------------------------------------

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public PlayListView(string filename)
		{
			// Every instance takes the one static column set; the first access to
			// PlayListViewConfig here runs its static constructor, which builds the columns.
			ColumnDatas = PlayListViewConfig.ColumnDatas;
			// The collection is bound once and is only ever changed in place by Sort, Delete and
			// the drop and worker handlers, so the binding stays on the same object.
			ItemsSource = _models;

			// Hooks the base list view's header click, drag and drop events plus the WPF key,
			// drag-enter and right-button events to the handlers in the private region.
			ColumnHeaderClicked += new ColumnDataHandler(PlayListView_ColumnHeaderClicked);
			ListViewItemDragStarting += new ListViewItemsHandler(PlayListView_ListViewItemDragStarting);
			ListViewItemDragEnter += new DragEnterHandler(PlayListView_ListViewItemDragEnter);
			DragEnter += new DragEventHandler(PlayListView_DragEnter);
			PreviewKeyDown += new KeyEventHandler(PlayListView_PreviewKeyDown);
			FileDrop += new FileDropHandler(PlayListView_FileDrop);
			PreviewMouseRightButtonUp += new MouseButtonEventHandler(PlayListView_PreviewMouseRightButtonUp);

			// Cancellation lets Escape or Cancel stop a load, and progress reports carry each
			// built model back to the UI thread.
			_worker.WorkerSupportsCancellation = true;
			_worker.WorkerReportsProgress = true;
			_worker.DoWork += new DoWorkEventHandler(_worker_DoWork);
			_worker.ProgressChanged += new ProgressChangedEventHandler(_worker_ProgressChanged);
			_worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_worker_RunWorkerCompleted);

			// Loading comes last, after handlers and the worker are ready; a missing file is
			// created as an empty playlist at that path.
			Load(filename);
		}

		//----------------------------------------------------------------------------

		/// <summary>
		/// 再生ステータスをリセットする
		/// </summary>
		public void ResetStatus()
		{
			// Clears play history and sets every model back to NOT_PLAYED, except models marked
			// INVALID, which keep that status.
			_playOrderList.Clear();
			foreach (var item in _models)
			{
				if (item.Status != SoundFileDataModel.PlayStatus.INVALID)
				{
					item.Status = SoundFileDataModel.PlayStatus.NOT_PLAYED;
				}
			}
		}

		/// <summary>
		/// 再生ステータスを設定する
		/// </summary>
		public void SetPlayStatus()
		{
			// Picks the target like FocusedFile does: the focused row first, the selection only
			// when nothing has focus. A focused row that is not a sound-file model does nothing.
			if (FocusedItem != null)
			{
				var model = FocusedItem.Content as SoundFileDataModel;
				if (model != null)
				{
					SetPlayStatus(model);
				}
			}
			else if (SelectedModel != null)
			{
				SetPlayStatus(SelectedModel);
			}
		}

		/// <summary>
		/// 再生ステータスを設定する
		/// </summary>
		public void SetPlayStatus(SoundFileDataModel model)
		{
			// Demotes the first PLAYING model found to PLAYED, then marks the given model PLAYING
			// and appends it to the play order. This class only ever sets one model PLAYING at a
			// time, so stopping at the first match is enough. Playing A, then B, then A gives A,
			// B, A in PlayOrderList with B PLAYED and A PLAYING; a model that is already PLAYING
			// is demoted and then promoted again.
			foreach (var item in _models)
			{
				if (item.Status == SoundFileDataModel.PlayStatus.PLAYING)
				{
					item.Status = SoundFileDataModel.PlayStatus.PLAYED;
					break;
				}
			}

			model.Status = SoundFileDataModel.PlayStatus.PLAYING;
			// The model must be non-null, as its Status is set directly.
			_playOrderList.Add(model);
		}

		/// <summary>
		/// ファイル無しステータスを設定する
		/// </summary>
		public void SetInvalidStatus()
		{
			// Same target choice as SetPlayStatus: focused row first, selection only when nothing
			// has focus.
			if (FocusedItem != null)
			{
				var model = FocusedItem.Content as SoundFileDataModel;
				if (model != null)
				{
					SetInvalidStatus(model);
				}
			}
			else if (SelectedModel != null)
			{
				SetInvalidStatus(SelectedModel);
			}
		}

		/// <summary>
		/// ファイル無しステータスを設定する
		/// </summary>
		public void SetInvalidStatus(SoundFileDataModel model)
		{
			// Overwrites any status, PLAYING included; a model already in the play order list
			// stays there.
			model.Status = SoundFileDataModel.PlayStatus.INVALID;
		}

		/// <summary>
		/// 再生ステータスを未再生に設定する
		/// </summary>
		public void SetNotPlayedStatus()
		{
			// Returns the PLAYING model to NOT_PLAYED without touching the play order list, so the
			// history still records that the track was started.
			foreach (var item in _models)
			{
				if (item.Status == SoundFileDataModel.PlayStatus.PLAYING)
				{
					item.Status = SoundFileDataModel.PlayStatus.NOT_PLAYED;
					break;
				}
			}
		}

		/// <summary>
		/// プレイリスト読み込み
		/// </summary>
		public void Load(string filename)
		{
			// The path is set before anything else, so a later Save writes to it. A missing file
			// is not an error: the empty in-memory list is saved to create it, and the method
			// returns. Loaded entries are appended to _models.
			_filename = filename;

			if (!File.Exists(filename))
			{
				_isEdited = true;
				Save();
				return;
			}

			try
			{
				var doc = XDocument.Load(filename);
				// The root element must be named Playlist; any other root yields no entries but
				// still clears the edited flag below.
				var root = doc.Element("Playlist");

				if (root != null)
				{
					// Descendants finds Data elements at any depth under the root, not only its
					// direct children.
					var elemList = root.Descendants("Data");
					InfoData data;

					foreach (var elem in elemList)
					{
						data = new InfoData();
						// Each field is read through a Utility helper given a default: empty text
						// for tags, 0 for numeric fields, and -1 for the two loop sample
						// positions.
						data.TagAlbum = Utility.ParseStringElement(elem, "Album", string.Empty);
						data.TagAlbumArtist = Utility.ParseStringElement(elem, "AlbumArtist", string.Empty);
						data.TagArtist = Utility.ParseStringElement(elem, "Artist", string.Empty);
						data.Bit = Utility.ParseIntElement(elem, "Bit", 0);
						data.Bitrate = Utility.ParseIntElement(elem, "Bitrate", 0);
						data.ChannelCount = Utility.ParseIntElement(elem, "ChannelCount", 0);
						data.Filename = Utility.ParseStringElement(elem, "Filename", string.Empty);
						data.TagComment = Utility.ParseStringElement(elem, "Comment", string.Empty);
						data.TagComposer = Utility.ParseStringElement(elem, "Composer", string.Empty);
						data.TagDisc = Utility.ParseStringElement(elem, "Disc", string.Empty);
						// The XML element is named Duration but fills Length; Save writes the
						// model's Duration back into the same element.
						data.Length = Utility.ParseDoubleElement(elem, "Duration", 0);
						data.TagGenre = Utility.ParseStringElement(elem, "Genre", string.Empty);
						data.LoopStartSample = Utility.ParseLongElement(elem, "LoopStartSample", -1);
						data.LoopEndSample = Utility.ParseLongElement(elem, "LoopEndSample", -1);
						data.Rate = Utility.ParseIntElement(elem, "Rate", 0);
						data.TagTitle = Utility.ParseStringElement(elem, "Title", string.Empty);
						data.TagTrack = Utility.ParseStringElement(elem, "Track", string.Empty);
						data.TagYear = Utility.ParseStringElement(elem, "Year", string.Empty);

						// Models here are built from the stored InfoData, while the worker path
						// builds them from a file name instead.
						_models.Add(new SoundFileDataModel(data));
					}
				}
				// An exception skips this line, shows its message, and keeps whatever entries were
				// added before it was thrown.
				_isEdited = false;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// プレイリスト保存
		/// </summary>
		public bool Save()
		{
			// When nothing has changed and the file exists, the write is skipped and true is
			// returned, so callers such as the Filename setter treat it as saved.
			if (!_isEdited && File.Exists(_filename))
			{
				return true;
			}

			// The whole document is built in memory before the file is touched, so only doc.Save
			// itself can leave a partly written file.
			var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
			doc.Add(new XElement("Playlist"));
			// Root layout is Playlist with a Version attribute, holding one Data element per model
			// with one child per field, matching the names Load reads.
			doc.Root.Add(new XAttribute("Version", PlayListViewConfig.PlaylistVersion));

			XElement elem;
			foreach (var model in _models)
			{
				elem = new XElement("Data");
				elem.Add(new XElement("Album", model.Album));
				elem.Add(new XElement("AlbumArtist", model.AlbumArtist));
				elem.Add(new XElement("Artist", model.Artist));
				elem.Add(new XElement("Bit", model.Bit));
				elem.Add(new XElement("Bitrate", model.Bitrate));
				elem.Add(new XElement("ChannelCount", model.ChannelCount));
				elem.Add(new XElement("Comment", model.Comment));
				elem.Add(new XElement("Composer", model.Composer));
				elem.Add(new XElement("Disc", model.Disc));
				// Duration and the two loop sample positions are written under the same names that
				// Load reads, where missing loop values fall back to -1.
				elem.Add(new XElement("Duration", model.Duration));
				elem.Add(new XElement("Filename", model.Filename));
				elem.Add(new XElement("Genre", model.Genre));
				elem.Add(new XElement("LoopStartSample", model.LoopStartSample));
				elem.Add(new XElement("LoopEndSample", model.LoopEndSample));
				elem.Add(new XElement("Rate", model.Rate));
				elem.Add(new XElement("Title", model.Title));
				elem.Add(new XElement("Track", model.Track));
				elem.Add(new XElement("Year", model.Year));
				doc.Root.Add(elem);
			}

			try
			{
				// On failure the message is shown, the edited flag stays as it was so a later Save
				// tries again, and false tells the Filename setter not to delete the old file.
				doc.Save(_filename);
				_isEdited = false;
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}
		}
		/// <summary>
		/// ファイルを開く
		/// </summary>
		public void Open()
		{
			// Opens each selected file by itself through Utility.FileOpen; every selected item
			// must be a SoundFileDataModel, since each is cast directly.
			foreach (var item in SelectedItems)
			{
				Utility.FileOpen(((SoundFileDataModel)item).Filename);
			}
		}

		/// <summary>
		/// 指定プログラムでファイルを開く
		/// </summary>
		public void Open(string exeName)
		{
			// An empty program name falls back to opening each file by itself. Otherwise all
			// selected paths are handed to the given program in one call, and an empty selection
			// does nothing.
			if (exeName == string.Empty)
			{
				Open();
				return;
			}

			var filenames = new List<string>();
			foreach (var item in SelectedItems)
			{
				filenames.Add(((SoundFileDataModel)item).Filename);
			}

			if (filenames.Count != 0)
			{
				Utility.FileOpen(filenames, exeName);
			}
		}

		/// <summary>
		/// エクスプローラでフォルダを表示
		/// </summary>
		public void ShowInExplorer()
		{
			// Calls Utility.ShowInExplorer once per selected file, so selecting three files makes
			// three calls.
			foreach (var item in SelectedItems)
			{
				Utility.ShowInExplorer(((SoundFileDataModel)item).Filename);
			}
		}

		/// <summary>
		/// プロパティウィンドウを表示
		/// </summary>
		public void ShowProperty()
		{
			// Collects the selected paths and opens one property window for all of them; an empty
			// selection opens nothing.
			var filenames = new List<string>();
			foreach (var item in SelectedItems)
			{
				filenames.Add(((FileDataModel)item).Filename);
			}

			if (filenames.Count != 0)
			{
				Shell.ShowPropertyWindow(filenames);
			}
		}

		/// <summary>
		/// ファイルをクリップボードにコピー
		/// </summary>
		public void CopyToClipboard()
		{
			// Puts the selected paths on the clipboard in the FileDrop format, the form used for
			// copied files; an empty selection leaves the clipboard as it was.
			var models = SelectedModels;
			if (models.Count != 0)
			{
				var files = new string[models.Count];
				for (var i = 0; i < models.Count; i++)
				{
					files[i] = models[i].Filename;
				}

				var dataObj = new DataObject(DataFormats.FileDrop, files);
				Clipboard.SetDataObject(dataObj);
			}
		}

		/// <summary>
		/// ファイルのパスをクリップボードにコピー
		/// </summary>
		public void CopyPathToClipboard()
		{
			// Copies the paths as plain text, one per line; AppendLine also ends the last path
			// with a line break, so two files give two full lines.
			var models = SelectedModels;
			if (models.Count != 0)
			{
				var sb = new StringBuilder();
				for (var i = 0; i < models.Count; i++)
				{
					sb.AppendLine(models[i].Filename);
				}

				Clipboard.SetText(sb.ToString());
			}
		}

		/// <summary>
		/// クリップボードからファイルを追加
		/// </summary>
		public void PasteFromClipboard()
		{
			// Reads a FileDrop list from the clipboard; when the clipboard holds no file list,
			// GetData returns null and nothing is added. Folders in the list are expanded later by
			// AddFiles.
			var dataObj = Clipboard.GetDataObject();
			var files = (string[])dataObj.GetData(DataFormats.FileDrop);

			var fileList = new List<string>();
			if (files != null)
			{
				foreach (var filename in files)
				{
					fileList.Add(filename);
				}

				AddFiles(fileList);
			}
		}

		/// <summary>
		/// 選択ファイルをリストから削除
		/// </summary>
		public void Delete()
		{
			// An empty selection does nothing. When every row is selected, both the models and the
			// play order list are cleared at once.
			if (SelectedItems.Count != 0)
			{
				if (SelectedItems.Count == _models.Count)
				{
					_playOrderList.Clear();
					_models.Clear();
					_isEdited = true;
				}
				else
				{
					// Index to select after removal: the focused row's position when a row has
					// focus, otherwise SelectedIndex. Rows after it slide up, so with six rows,
					// deleting rows 2 and 3 while row 2 has focus selects the former row 4, now at
					// index 2.
					var selectedIndex = SelectedIndex;

					if (FocusedItem != null)
					{
						selectedIndex = _models.IndexOf((SoundFileDataModel)FocusedItem.Content);
					}

					// Walks the selection backwards: removing a model from _models also removes it
					// from SelectedItems, so counting down keeps the lower indices valid.
					for (var i = SelectedItems.Count - 1; i >= 0; i--)
					{
						// Deleted models also leave the play order list, so the history only holds
						// tracks still in the playlist.
						_playOrderList.Remove((SoundFileDataModel)SelectedItems[i]);
						_models.Remove((SoundFileDataModel)SelectedItems[i]);
					}

					SelectedIndex = selectedIndex;
					// SetSelectItem comes from the base class and is given the item now at the
					// saved index; when the list ends up empty, focus goes to the view itself.
					if (SelectedItem != null)
					{
						SetSelectItem(SelectedItem);
					}
					else if (_models.Count == 0)
					{
						Focus();
					}

					_isEdited = true;
				}
			}
		}

		/// <summary>
		/// 選択を反転する
		/// </summary>
		public void InvertSelection()
		{
			// Every item is cast to SoundFileDataModel, and those not currently selected are kept.
			var sel = from x in this.Items.Cast<SoundFileDataModel>()
					  where !SelectedItems.Contains(x) select x;

			// The query is run into a list before SetSelectItems changes the selection, so the
			// where clause compares against the old selection throughout.
			var list = new List<object>();
			foreach (var model in sel)
			{
				list.Add(model);
			}

			SetSelectItems(list, null);
		}

		//----------------------------------------------------------------------------

		#region Private Function

		private void PlayListView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Focus moves to the view before the event is raised, and only when the event has a
			// handler.
			if (MouseRightButtonUpWithNoSelection != null)
			{
				Focus();
				MouseRightButtonUpWithNoSelection(this, e);
			}
			// Marking the preview event handled stops the bubbling right-button-up for every right
			// click on this view, whether or not the event has a handler.
			e.Handled = true;
		}

		/// <summary>
		/// Runs on a pool thread: builds one model per queued path and passes it to the UI thread
		/// through ReportProgress, since _models is bound to the view and is only added to in
		/// ProgressChanged. Cancellation is checked after each report, so the model being built
		/// when Cancel is called is still reported.
		/// </summary>
		private void _worker_DoWork(object sender, DoWorkEventArgs e)
		{
			if (_processList.Count != 0)
			{
				foreach (var item in _processList)
				{
					_worker.ReportProgress(0, new SoundFileDataModel(item));
					if (_worker.CancellationPending)
					{
						e.Cancel = true;
						return;
					}
				}
			}
		}

		private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Runs on the UI thread. A model whose Info is null is dropped without notice;
			// accepted models are appended in arrival order, not placed by the current sort key,
			// and each marks the playlist edited.
			var model = e.UserState as SoundFileDataModel;
			if (model != null && model.Info != null)
			{
				_models.Add(model);
				_isEdited = true;
			}
		}

		private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// The add operation ends only when nothing was queued during the run or the run was
			// cancelled; cancelling also drops paths queued meanwhile. Otherwise the queued paths
			// become the next batch and the worker restarts without raising AddFileStart again, so
			// listeners see one start and one finish across chained runs.
			if (_fileList.Count == 0 || e.Cancelled)
			{
				_fileList.Clear();
				_processList.Clear();
				// Turns sorting back on and restores the cursor that AddFiles changed when the
				// load began.
				AllowSort = true;
				Cursor = null;
				if (AddFileFinished != null)
				{
					// AddFileFinished is raised with null event arguments.
					AddFileFinished(this, null);
				}
			}
			else
			{
				_processList.Clear();
				foreach (var item in _fileList)
				{
					_processList.Add(item);
				}

				_fileList.Clear();
				_worker.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Expands folders into their files through Shell.GetFiles and queues every path in
		/// _fileList. With the worker idle, the queue moves to _processList and a run starts; with
		/// it busy, the paths wait for RunWorkerCompleted. Adding one folder of three files while
		/// idle queues 3 paths, moves them, raises AddFileStart and starts the worker. Paths are
		/// queued as given, with no check against the existing list.
		/// </summary>
		public void AddFiles(List<string> filenames)
		{
			List<string> files;
			string item;

			foreach (var filename in filenames)
			{
				if (Directory.Exists(filename))
				{
					files = Shell.GetFiles(filename);
					foreach (var file in files)
					{
						item = file;
						_fileList.Add(item);
					}
				}
				else
				{
					_fileList.Add(filename);
				}
			}

			// Starting only when idle keeps a single run at a time, as RunWorkerAsync on a busy
			// worker would throw.
			if (!_worker.IsBusy && _fileList.Count != 0)
			{
				// Sorting is turned off through the base class's AllowSort and the wait cursor is
				// shown until RunWorkerCompleted finishes the whole operation.
				AllowSort = false;
				Cursor = Cursors.Wait;

				// The queue is copied into the processing list and then emptied, so paths added
				// during the run collect separately.
				_processList.Clear();
				foreach (var file in _fileList)
				{
					item = file;
					_processList.Add(item);
				}
				_fileList.Clear();

				if (AddFileStart != null)
				{
					AddFileStart(this, null);
				}
				_worker.RunWorkerAsync();
			}
		}

		public void Cancel()
		{
			// Only requests cancellation: DoWork sees it after its next report, and
			// RunWorkerCompleted then clears both queues, restores sorting and raises
			// AddFileFinished.
			_worker.CancelAsync();
		}

		/// <summary>
		/// Copies the models into a temporary collection, sorts that, then clears and refills
		/// _models in the new order, keeping the same collection bound to ItemsSource.
		/// </summary>
		private void Sort()
		{
			var tmp = new SoundFileDataModelCollection();
			foreach (var model in _models)
			{
				tmp.Add(model);
			}

			// The overload replaces tmp through ref with a newly built collection in sorted order.
			Sort(ref tmp, _sortKey);

			_models.Clear();
			foreach (var model in tmp)
			{
				_models.Add(model);
			}
		}

		/// <summary>
		/// Builds a new collection in key order and assigns it to models. LINQ OrderBy and
		/// OrderByDescending are stable, so models with equal keys keep their previous relative
		/// order. A key with no case here leaves models as it was, since the assignment happens
		/// only inside a case.
		/// </summary>
		private void Sort(ref SoundFileDataModelCollection models, SoundFileSortKey sortKey)
		{
			var tmp = new SoundFileDataModelCollection();

			switch (sortKey)
			{
				case SoundFileSortKey.Title:
					// Title uses the default comparer of the property's type; the same holds for
					// every other key below.
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Title)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Time:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Duration)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Artist:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Artist)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.AlbumArtist:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.AlbumArtist)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Year:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Year)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Comment:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Comment)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Genre:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Genre)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Composer:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Composer)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Track:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Track)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Disc:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Disc)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Channel:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.ChannelCount)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Bit:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Bit)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Rate:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Rate)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Bitrate:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Bitrate)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.LoopPoint:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.LoopPoint)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.TitleDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Title)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.TimeDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Duration)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.ArtistDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Artist)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.AlbumArtistDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.AlbumArtist)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.YearDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Year)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.CommentDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Comment)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.GenreDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Genre)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.ComposerDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Composer)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.TrackDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Track)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.DiscDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Disc)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.ChannelDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.ChannelCount)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.BitDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Bit)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.RateDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Rate)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.BitrateDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Bitrate)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.LoopPointDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.LoopPoint)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Filename:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.Filename)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.FilenameDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.Filename)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Size:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.FileSize)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.SizeDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.FileSize)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Type:
					// Type sorts by the lowercased extension of the file name rather than by the
					// TypeName shown in the column, so a.WAV and b.wav compare equal and keep
					// their prior order.
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => Path.GetExtension(x.Filename).ToLower())) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.TypeDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => Path.GetExtension(x.Filename).ToLower())) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.Date:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderBy(x => x.FileDate)) { tmp.Add(item); }
					models = tmp;
					break;
				case SoundFileSortKey.DateDescending:
					foreach (var item in models.Cast<SoundFileDataModel>().OrderByDescending(x => x.FileDate)) { tmp.Add(item); }
					models = tmp;
					break;
			}
		}

		/// <summary>
		/// Incremental title search: with Shift as the only modifier, any key other than Shift
		/// itself and the navigation keys is appended to a search word, and the first title
		/// containing the word, ignoring case, is selected. Any other key press resets the word;
		/// then X calls SetMultiSelectItem and Escape cancels a running load.
		/// </summary>
		private void PlayListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// キーでアイテム
			if (Keyboard.Modifiers == ModifierKeys.Shift && 
				e.Key != Key.LeftShift && e.Key != Key.RightShift && 
				e.Key != Key.PageUp && e.Key != Key.PageDown &&
				e.Key != Key.Home && e.Key != Key.End &&
				e.Key != Key.Up && e.Key != Key.Down)
			{
				// e.Key.ToString() gives the key's enum name, so letter keys add their capital
				// letter and digit keys add names such as D1. Both sides are lowercased before
				// matching, so Shift+A then Shift+B searches for ab.
				if (_incrementalWord != string.Empty)
				{
					_incrementalWord += e.Key.ToString();
				}
				else
				{
					_incrementalWord = e.Key.ToString();
				}

				// The search starts at the selected row itself, so the current title can match
				// again as the word grows; with no selection it starts at row 0.
				var selectedIndex = SelectedIndex;
				if (selectedIndex < 0)
				{
					selectedIndex = 0;
				}

				var found = false;
				for (var i = selectedIndex; i < _models.Count; i++)
				{
					if (_models[i].Title.ToLower().Contains(_incrementalWord.ToLower()))
					{
						SetSelectItem(_models[i]);
						found = true;
						break;
					}
				}

				// The rows above the start are searched only when nothing matched from the start
				// to the end.
				for (var i = 0 ; !found && i < selectedIndex; i++)
				{
					if (_models[i].Title.ToLower().Contains(_incrementalWord.ToLower()))
					{
						SetSelectItem(_models[i]);
						break;
					}
				}
				// Handling the key keeps the list from also acting on the Shift+letter press.
				e.Handled = true;
			}
			else
			{
				// A non-search key always resets the word, so the next Shift+letter starts a new
				// search.
				_incrementalWord = string.Empty;

				switch (e.Key)
				{
					case Key.X:
						SetMultiSelectItem();
						e.Handled = true;
						break;
					case Key.Escape:
						if (_worker.IsBusy)
						{
							Cancel();
							e.Handled = true;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Maps the clicked header text and direction to a SortKey; the SortKey setter does the
		/// sort and skips it while files are loading. Header texts with no branch here leave the
		/// order unchanged.
		/// </summary>
		private void PlayListView_ColumnHeaderClicked(object sender, ColumnData data, bool ascending)
		{
			if (data.HeaderText == PlayListViewConfig.TitleHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Title;
				}
				else
				{
					SortKey = SoundFileSortKey.TitleDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.TimeHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Time;
				}
				else
				{
					SortKey = SoundFileSortKey.TimeDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.ArtistHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Artist;
				}
				else
				{
					SortKey = SoundFileSortKey.ArtistDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.AlbumArtistHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.AlbumArtist;
				}
				else
				{
					SortKey = SoundFileSortKey.AlbumArtistDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.YearHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Year;
				}
				else
				{
					SortKey = SoundFileSortKey.YearDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.CommentHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Comment;
				}
				else
				{
					SortKey = SoundFileSortKey.CommentDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.GenreHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Genre;
				}
				else
				{
					SortKey = SoundFileSortKey.GenreDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.ComposerHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Composer;
				}
				else
				{
					SortKey = SoundFileSortKey.ComposerDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.TrackHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Track;
				}
				else
				{
					SortKey = SoundFileSortKey.TrackDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.DiscHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Disc;
				}
				else
				{
					SortKey = SoundFileSortKey.DiscDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.ChannelHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Channel;
				}
				else
				{
					SortKey = SoundFileSortKey.ChannelDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.BitHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Bit;
				}
				else
				{
					SortKey = SoundFileSortKey.BitDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.RateHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Rate;
				}
				else
				{
					SortKey = SoundFileSortKey.RateDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.BitrateHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Bitrate;
				}
				else
				{
					SortKey = SoundFileSortKey.BitrateDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.LoopPointHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.LoopPoint;
				}
				else
				{
					SortKey = SoundFileSortKey.LoopPointDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.FilenameHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Filename;
				}
				else
				{
					SortKey = SoundFileSortKey.FilenameDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.SizeHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Size;
				}
				else
				{
					SortKey = SoundFileSortKey.SizeDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.TypeHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Type;
				}
				else
				{
					SortKey = SoundFileSortKey.TypeDescending;
				}
			}
			else if (data.HeaderText == PlayListViewConfig.DateHeaderText)
			{
				if (ascending)
				{
					SortKey = SoundFileSortKey.Date;
				}
				else
				{
					SortKey = SoundFileSortKey.DateDescending;
				}
			}
		}

		/// <summary>
		/// Accepts only FileDrop data: Ctrl alone gives Copy, no modifier gives Move, and any other
		/// modifier combination leaves Effects as WPF set it.
		/// </summary>
		private void PlayListView_DragEnter(object sender, DragEventArgs e)
		{
			if (!e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.None;
			}
			else
			{
				if (Keyboard.Modifiers == ModifierKeys.Control)
				{
					e.Effects = DragDropEffects.Copy;
				}
				else if (Keyboard.Modifiers == ModifierKeys.None)
				{
					e.Effects = DragDropEffects.Move;
				}
			}
		}

		/// <summary>
		/// Allows a drop on a row only when the dragged files do not include that row's own file,
		/// compared ignoring case, so a file cannot be dropped onto its own row; allowDrop is only
		/// ever set to true here.
		/// </summary>
		private void PlayListView_ListViewItemDragEnter(object sender, ListViewItem item, DragEventArgs e, ref bool allowDrop)
		{
			var model = item.Content as FileDataModel;
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				var filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
				if (!filenames.Where(x => string.Compare(x, model.Filename, true) == 0).Any())
				{
					allowDrop = true;
				}
			}
		}

		/// <summary>
		/// Starts a drag that carries the dragged items' paths as FileDrop, so the same data serves
		/// drops inside this view and into other applications. DoDragDrop blocks until the drop
		/// ends, and _dragging stays true for that whole time, which is how FileDrop recognises a
		/// drop coming from this view.
		/// </summary>
		private void PlayListView_ListViewItemDragStarting(object sender, IList items)
		{
			var filenames = from x in items.Cast<FileDataModel>() select x.Filename;
			var list = new List<string>();
			foreach (var filename in filenames)
			{
				list.Add(filename);
			}

			var data = new DataObject(DataFormats.FileDrop, list.ToArray());
			_dragging = true;
			var effects = DragDrop.DoDragDrop(this, data, DragDropEffects.Copy | DragDropEffects.Move);
			_dragging = false;
		}

		private void PlayListView_FileDrop(object sender, List<string> files, ListViewItem item, DragDropEffects effects)
		{
			// A drop started by this view reorders the selected models; a drop from elsewhere adds
			// the dropped files.
			if (_dragging)
			{
				// Dropping onto one of the dragged rows does nothing.
				if (item != null && SelectedItems.Contains(item.Content))
				{
					return;
				}

				SoundFileDataModel model = null;
				if (item != null)
				{
					model = item.Content as SoundFileDataModel;
				}

				// The selection is copied before removal, since removing models from _models also
				// removes them from SelectedItems.
				var selModels = SelectedModels;
				var models = new List<SoundFileDataModel>();
				for (var i = 0; i < selModels.Count; i++)
				{
					models.Add(selModels[i]);
				}

				// Removes the selected models, counting down so the lower indices stay valid as
				// SelectedItems shrinks.
				for (var i = SelectedItems.Count - 1; i >= 0; i--)
				{
					_models.Remove((SoundFileDataModel)SelectedItems[i]);
				}

				if (model != null)
				{
					// The target's index is looked up after removal, so it is its new position.
					// Inserting the moved models in reverse at that one index puts them in order
					// just before the target: moving B and D onto F in A to F leaves A, C, E, F,
					// then inserting D and B at 3 gives A, C, E, B, D, F.
					var index = _models.IndexOf(model);
					for (var i = models.Count - 1; i >= 0; i--)
					{
						_models.Insert(index, models[i]);
					}
				}
				else
				{
					// A drop on empty space moves the models to the end of the list.
					foreach (var m in models)
					{
						_models.Add(m);
					}
				}

				// Reselects the moved models; their statuses and the play order list are left as
				// they were.
				SetSelectedItems(models);
				_isEdited = true;
			}
			else
			{
				// Folders dropped from outside are expanded into their files and everything goes
				// to AddFiles, so dropped files load on the worker like pasted ones, whether the
				// drop was a Copy or a Move.
				var list = new List<string>();
				foreach (var filename in files)
				{
					if (Directory.Exists(filename))
					{
						var filelist = Shell.GetFiles(filename);
						foreach (var file in filelist)
						{
							list.Add(file);
						}
					}
					else
					{
						list.Add(filename);
					}
				}

				AddFiles(list);
			}
		}
		#endregion
	}
}
