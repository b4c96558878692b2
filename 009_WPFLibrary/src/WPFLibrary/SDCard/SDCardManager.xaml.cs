/*
 * Shows the SD card on a connected device as a tree and lets a file be saved to disk. When the
 * window loads, it sends an FS:DIR request for the root through Port. An ERROR reply shows the
 * no-card message; otherwise PopulateFileStructure builds FileNode objects through ExtractNodes,
 * which sends one DIR request per folder and recurses into subfolders. The top-level nodes go into
 * FileTree, which bindings reach because the window is its own DataContext. The export menu reads
 * a file with FS:READ and writes the reply text to a chosen local file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace WPFLibrary.SDCard
{
    /// <summary>
    /// Interaction logic for SDCardManager.xaml
    /// </summary>
    public partial class SDCardManager : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Every card request here goes through this field and the class never assigns it, so it
        /// has to be set before the window loads or Window_Loaded throws.
        /// </summary>
        public CommsLibrary.GenericConnectionClass Port;

        ObservableCollection<FileNode> fileTree = new ObservableCollection<FileNode>();

        public ObservableCollection<FileNode> FileTree
        {
            get { return fileTree; }
            set { fileTree = value; }
        }

        /// <summary>
        /// Has no getter; views bind to NoCardFoundVisibility, which the setter announces.
        /// </summary>
        bool noCardFound = false;

        public bool NoCardFound
        {
            set
            {
                noCardFound = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NoCardFoundVisibility"));
            }
        }

        public Visibility NoCardFoundVisibility
        {
            get { return noCardFound ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden; }
        }

        List<string> relevantLines = new List<string>();
        
        public SDCardManager()
        {
            InitializeComponent();

            this.DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            string response = "";

            // This reply is only checked for ERROR, ignoring case; the root listing is requested
            // again inside ExtractNodes.
            Port.GetParam("FS:DIR=\\", out response);

            //check if there's an error
            if (response.ToUpper().Contains("ERROR"))
            {
                NoCardFound = true;
                return;
            }

            NoCardFound = false;
             
            PopulateFileStructure();
        }

        private void ExportContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // The clicked item's DataContext is the bound FileNode; a file's Path is its parent
            // folder, so Path "\LOGS\" plus Name "A.TXT" gives "\LOGS\A.TXT".
            string path = ((FileNode)((FrameworkElement)e.OriginalSource).DataContext).Path;
            string fileName = ((FileNode)((FrameworkElement)e.OriginalSource).DataContext).Name;

            //file on the card to read
            string cardFilePath = path + fileName;

            string response = "";

            var sfd = new System.Windows.Forms.SaveFileDialog();

            sfd.Filter = "Text files (*.txt)|*.txt";
            sfd.FileName = fileName;

            var result = sfd.ShowDialog();

            // Cancelling returns before any local file is created or the card is read.
            if (result != System.Windows.Forms.DialogResult.OK)
                return;

            string filePath = sfd.FileName;


            // Creates or overwrites the chosen file before the card is read, so the file exists
            // even if the reply is empty.
            var finalFileStream = new System.IO.StreamWriter(filePath);

            Port.GetParam("FS:READ=" + cardFilePath, out response);

            // A write failure is swallowed; the finally still closes the stream.
            try
            {
                finalFileStream.Write(response);
            }
            catch (Exception)
            {

            }
            finally
            {
                finalFileStream.Close();
            }
        }

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }
        #endregion

        private bool PopulateFileStructure()
        {
            bool success = true;

            //This represents the root of the file system. 
            FileNode rootNode = new FileNode();
            rootNode.Path = @"\";


            //A list is used out of convenience
            List<FileNode> rootNodes = new List<FileNode>();
            rootNodes.Add(rootNode);

            //Extracts the children of the root node
            rootNodes = ExtractNodes(rootNodes);

            // Once child nodes are found, they're added to the file tree
            foreach (FileNode fileNode in rootNodes)
            {
                // Only the root's children are added, so the card's top-level entries form the
                // tree's top level and the root node itself is never shown.
                FileTree.Add(fileNode);
            }


            // success is never changed, so this always returns true.
            return success;
        }

        //takes a list of FileNode and returns a list of child nodes
        private List<FileNode> ExtractNodes(List<FileNode> currentNodes)
        {
            // Gathers the entries found under all of currentNodes into one flat list, in reply
            // order.
            List<FileNode> newFilesProcessed = new List<FileNode>();     

            foreach (FileNode node in currentNodes)
            {
                
               

                string response = "";

                //Extracts the data from SD card
                Port.GetParam("FS:DIR=" + node.Path, out response);

                //splits the returned string into individual lines
                string[] lines = response.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (lines.Length == 0)
                    continue;

                foreach (string str in lines)
                {

                    // Keeps only lines that start with FILE or DIR, in any case.
                    if (!str.ToUpper().StartsWith("FILE") && !str.ToUpper().StartsWith("DIR"))
                        continue;

                    FileNode resultedNode = new FileNode();

                    string[] split = str.Split(new char[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);

                    // Expected form is TYPE yyyy-MM-dd HH:mm:ss SIZE NAME. The split stops at five
                    // fields, so a name containing spaces stays whole; shorter lines are skipped.
                    if (split.Length == 5)
                    {
                        // This comparison is case-sensitive, so only an exact DIR field makes a
                        // folder.
                        resultedNode.NodeType = split[0] == "DIR" ? NodeTypes.Folder : NodeTypes.File;
                        // These defaults survive only when the date or time field does not split
                        // into three parts; int.TryParse writes 0 on failure, so an unparsable
                        // year becomes 0.
                        int year = 2000, month = 1, day = 1, hour = 0, minute = 0, second = 0;

                        string[] date = split[1].Split('-');
                        string[] time = split[2].Split(':');

                        if (date.Length == 3)
                        {
                            int.TryParse(date[0], out year);
                            int.TryParse(date[1], out month);
                            int.TryParse(date[2], out day);
                        }

                        if (time.Length == 3)
                        {
                            int.TryParse(time[0], out hour);
                            int.TryParse(time[1], out minute);
                            int.TryParse(time[2], out second);
                        }


                        try
                        {
                            // An out-of-range part, such as month 13 or year 0 from a failed
                            // parse, makes the constructor throw, and the fixed fallback below is
                            // used.
                            resultedNode.LastModified = new DateTime(year, month, day, hour, minute, second);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            resultedNode.LastModified = new DateTime(2000, 1, 1);
                        }
                        // Thousands separators are removed, so "1,024" parses as 1024; an
                        // unparsable size leaves 0.
                        string size = split[3].Replace(",", "");
                        int fileSize;
                        int.TryParse(size, out fileSize);
                        resultedNode.Size = fileSize;

                        resultedNode.Name = split[4];
                        // Files keep the parent folder's path; folders extend it below.
                        resultedNode.Path = node.Path;
                    }
                    else
                        continue;

                    if (resultedNode.NodeType == NodeTypes.Folder)
                    {
                        List<FileNode> testNode = new List<FileNode>();

                        // E.g. parent "\" and name LOGS give "\LOGS\", the path that the recursive
                        // DIR request uses.
                        resultedNode.Path = resultedNode.Path + resultedNode.Name + @"\";

                        // This is where the HEAVY lifting is being done. Recursion is used to create the file system
                        testNode.Add(resultedNode);
                        // Recursion goes as deep as the card's folders, and each level's entries
                        // become this folder's Children.
                        resultedNode.Children = ExtractNodes(testNode);
                    }

                    //All nodes have been found regardless of type and can be added to the node list
                    newFilesProcessed.Add(resultedNode);


                }
            }

            // Empty when no node got a reply with a line that splits into five fields.
            return newFilesProcessed;
        }
    }
}
