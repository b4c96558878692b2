/*
 * Holds one entry of an SD card listing as a bindable node: name, size, modification time, card
 * path and child nodes, plus an icon, a details visibility and a tooltip that are derived from
 * those values. Setting NodeType picks the icon and the details visibility together. The setters
 * raise PropertyChanged for the derived properties so a bound view refreshes them. Path and
 * Children raise no notification, so a view only sees the values they had when it bound.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace WPFLibrary.SDCard
{
    public class FileNode: INotifyPropertyChanged
    {
        //UI constants
        const string dossier = "~\\..\\..\\images\\DossierIcon.png";
        const string txtDoc = "~\\..\\..\\images\\txtDoc.png";

        //Properties and private backers
        string icon = dossier;

        public string Icon
        {
            get { return icon; }
        }

        NodeTypes nodeType = NodeTypes.Folder;

        public NodeTypes NodeType
        {
            get { return nodeType; }
            // Only Icon is announced here; FileDetailsVisibility raises its own event through its
            // setter, and no event is raised for NodeType itself.
            set { 
                nodeType = value;
                if (value == NodeTypes.Folder)
                {
                    FileDetailsVisibility = Visibility.Hidden;
                    icon = dossier;
                }
                else
                {
                    FileDetailsVisibility = Visibility.Visible;
                    icon = txtDoc;
                }
                OnPropertyChanged(new PropertyChangedEventArgs("Icon"));
            }
        }



        Visibility fileDetailsVisibility = Visibility.Hidden;
        public Visibility FileDetailsVisibility
        {
            get { return fileDetailsVisibility; }
            set { 
                fileDetailsVisibility = value;
                OnPropertyChanged(new PropertyChangedEventArgs("FileDetailsVisibility"));
            }
        }

        DateTime lastModified = DateTime.Now;

        public DateTime LastModified
        {
            get { return lastModified; }
            // Only the tooltip is announced, since NodeTooltip is built from this value.
            set { lastModified = value;
                OnPropertyChanged(new PropertyChangedEventArgs("NodeTooltip"));
            }
        }

        int size = 0;

        public int Size
        {
            get { return size; }
            set { size = value;
            OnPropertyChanged(new PropertyChangedEventArgs("NodeTooltip"));
            }
        }

        string name = "";

        public string Name
        {
            get { return name; }
            set { name = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
                OnPropertyChanged(new PropertyChangedEventArgs("NodeTooltip"));
            }
        }

        /// <summary>
        /// Rebuilt on every read; e.g. Name LOG.TXT and Size 120 give "Filename: LOG.TXT", "Size:
        /// 120 bytes" and the LastModified line, joined by CRLF, with the date in DateTime's
        /// default current-culture text.
        /// </summary>
        public string NodeTooltip
        {
            get { return "Filename: " + Name + "\r\nSize: " + Size + " bytes\r\nLastModified: " + LastModified; }
        }

        /// <summary>
        /// Card directory that holds this entry, ending in a backslash; a new node starts at the
        /// root.
        /// </summary>
        string path = @"\";

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        List<FileNode> children = new List<FileNode>();

        public List<FileNode> Children
        {
            get { return children; }
            set { children = value; }
        }
        
        public FileNode()
        {
            
        }

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no listener is attached.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }
        #endregion
    }
}
