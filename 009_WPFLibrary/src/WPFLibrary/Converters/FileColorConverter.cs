/*
 * Picks a text brush for a FileDataModel from its file attributes and, failing those, from its
 * extension. The tests run in a fixed order (system, hidden, directory, then the extension lists)
 * and the first match wins; anything else, including values that are not a FileDataModel, gets
 * NormalBrush. The brushes and lists live in the nested static FileColor class, so every converter
 * instance shares them.
 */
using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using WpfLibrary.Models;
using System.Collections.Generic;

namespace WpfLibrary.Converters
{
    public class FileColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value throws here because GetType is called on it; the exact type test also
            // sends subclasses of FileDataModel to NormalBrush.
            if (value.GetType() == typeof(FileDataModel))
            {
                FileDataModel file = (FileDataModel)value;

                // Example: a file that is both System and Hidden matches this first test and is
                // drawn purple, never light gray.
                if ((file.Attributes & System.IO.FileAttributes.System) == System.IO.FileAttributes.System)
                {
                    return FileColor.SystemBrush;
                }
                else if ((file.Attributes & System.IO.FileAttributes.Hidden) == System.IO.FileAttributes.Hidden)
                {
                    return FileColor.HiddenBrush;
                }
                else if ((file.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                {
                    return FileColor.DirectoryBrush;
                }
                else if (FileColor.Exe1List.Count > 0 && FileColor.Exe1List.Contains(System.IO.Path.GetExtension(file.Filename).ToLower()))
                {
                    return FileColor.Exe1Brush;
                }
                else if (FileColor.Exe1List.Count > 0 && FileColor.Exe1List.Contains(System.IO.Path.GetExtension(file.Filename).ToLower()))
                {
                    return FileColor.Exe1Brush;
                }
                else if (FileColor.Exe2List.Count > 0 && FileColor.Exe2List.Contains(System.IO.Path.GetExtension(file.Filename).ToLower()))
                {
                    return FileColor.Exe2Brush;
                }
                else if (FileColor.Exe3List.Count > 0 && FileColor.Exe3List.Contains(System.IO.Path.GetExtension(file.Filename).ToLower()))
                {
                    return FileColor.Exe3Brush;
                }
            }

            return FileColor.NormalBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Public static fields: changing a brush or adding to a list affects every converter at
        /// once. The lists start empty, so no extension colour applies until entries are added.
        /// </summary>
        public static class FileColor
        {
            public static SolidColorBrush NormalBrush = new SolidColorBrush(Colors.Black);
            public static SolidColorBrush SystemBrush = new SolidColorBrush(Colors.Purple);
            public static SolidColorBrush HiddenBrush = new SolidColorBrush(Colors.LightGray);
            public static SolidColorBrush DirectoryBrush = new SolidColorBrush(Colors.Green);
            public static SolidColorBrush Exe1Brush = new SolidColorBrush(Colors.Red);
            public static SolidColorBrush Exe2Brush = new SolidColorBrush(Colors.Blue);
            public static SolidColorBrush Exe3Brush = new SolidColorBrush(Colors.Maroon);
            public static List<string> Exe1List = new List<string>();
            public static List<string> Exe2List = new List<string>();
            public static List<string> Exe3List = new List<string>();
        }
    }
}
