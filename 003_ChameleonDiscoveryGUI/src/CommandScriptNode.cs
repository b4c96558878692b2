/*
 * Wraps one device command as a script step that a script runner can execute, display and save.
 * Execute reads the parameter named by ScriptStep from the device passed to the constructor,
 * publishes the reply through Result, and appends a timed, tab-separated line to the log file.
 * ScriptActive is true only while Execute runs, and every property setter raises a change
 * notification.
 */
using System;
using System.IO;

namespace ChameleonDiscoveryGUI
{
    class CommandScriptNode : ScriptNode
    {
        /// <summary>
        /// Device given to the constructor and queried on each Execute; its Connected flag decides
        /// whether a query is attempted at all.
        /// </summary>
        CommsLibrary.Device dev;
        private string scriptStep = string.Empty;
        private string result = string.Empty;

        public CommandScriptNode(CommsLibrary.Device _Dev)
        {
            dev = _Dev;
        }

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
            return scriptStep;
        }

        /// <summary>
        /// Returns the device reply, or "Failed" or "Not connected". It never throws for a
        /// disconnected device.
        /// </summary>
        public override string Execute(string fileName)
        {
            ScriptActive = true;

            DateTime start = DateTime.Now;

            if (dev.Connected == true)
            {
                // The out argument writes the backing field directly, which raises no
                // notification, so the following assignment through Result is what notifies
                // listeners.
                if (dev.GetParam(scriptStep, out result) == false)
                    Result = "Failed";
                else
                    Result = result;
            }
            else
            {
                Result = "Not connected";
            }

            DateTime stop = DateTime.Now;
            TimeSpan duration = stop - start;

            // The duration is logged in whole milliseconds, so a 12.6 ms query is written as 13.
            WriteToLog(fileName, "Command\t" + start.ToString() + "\t" + duration.TotalMilliseconds.ToString("F0") +
                "\t" + scriptStep + "\t" + result);

            ScriptActive = false;
            return result;
        }

        public override void Save(string file)
        {
            try
            {
                // Opens the file in append mode, so each node adds one "Command<tab>step" line
                // after whatever earlier nodes wrote.
                StreamWriter output = new System.IO.StreamWriter(file, true);
                output.WriteLine("Command\t" + ScriptStep);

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
