/*
 * Represents a comment line in a script; executing it changes no device state and only records a
 * log entry. ToString shows the text with a leading semicolon, Execute logs the node, and Save
 * appends it to a script file. ScriptActive is raised and cleared around the log write so bound
 * views can show the step as running.
 */
using System;
using System.IO;

namespace ChameleonDiscoveryGUI
{
    class CommentScriptNode : ScriptNode
    {
        private string scriptStep = string.Empty;
        private string result = string.Empty;

        public override string ScriptStep
        {
            get
            {
                return scriptStep;
            }
            set 
            {
                scriptStep = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ScriptStep"));
            }
        }
        public override string Result
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("Result"));
            }
        }

        private bool scriptActive = false;
        public override bool ScriptActive
        {
            get
            {
                return scriptActive;
            }
            set
            {
                scriptActive = value;
                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("ScriptActive"));
            }
        }

        public override string ToString()
        {
            // The leading semicolon marks the step as a comment in any list that displays nodes
            // through ToString.
            return @";" + scriptStep;
        }

        /// <summary>
        /// Always returns an empty string because a comment produces no value.
        /// </summary>
        public override string Execute(string logFileName)
        {
            ScriptActive = true;
            // The doubled tab leaves the duration column empty, keeping the same column layout as
            // Command and Delay log lines.
            WriteToLog(logFileName, "Comment" + "\t" + DateTime.Now.ToString() + "\t" 
                + "\t" + result);
            ScriptActive = false;
            return "";
        }

        public override void Save(string file)
        {
            try
            {
                // Appends a "Comment<tab>Result" line to the file and rethrows any I/O error to
                // the caller.
                StreamWriter output = new System.IO.StreamWriter(file, true);
                output.WriteLine("Comment\t" + Result);

                output.Close();
                output.Dispose();
            }
            catch
            {
                throw;
            }
        }
    }
}
