/*
 * Implements a pause step that blocks the calling thread for a number of seconds. The ScriptStep
 * setter parses the delay text, Execute sleeps in one-second slices while updating Result with a
 * countdown, then logs the measured duration. Save writes the bare number so the step can be
 * stored as a "Delay<tab>seconds" line.
 */
using System;
using System.Threading;
using System.IO;

namespace ChameleonDiscoveryGUI
{
    class DelayScriptNode : ScriptNode
    {
        private string result = string.Empty;

        /// <summary>
        /// Delay in seconds, readable and writable directly as well as through ScriptStep.
        /// </summary>
        public double delay = 0;
        public override string ScriptStep
        {
            get 
            {
                return "Delay " + delay.ToString() + " seconds";
            }
            set
            {
                // On unparsable text, TryParse leaves delay at 0 and the fallback then sets it to
                // 1 second.
                if (double.TryParse(value, out delay) == false)
                    delay = 1;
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
            return "Delay for " + delay.ToString() + " seconds";
        }

        /// <summary>
        /// Blocks the caller for the whole delay; a zero or negative delay gives no sleep at all,
        /// because both the loop and the remainder test fail.
        /// </summary>
        public override string Execute(string logFileName)
        {
            ScriptActive = true;
            DateTime start = DateTime.Now;

            // Thread.Sleep won't produce sub-millisecond timing accuracy!    
            int sleepTime = (int)(delay * 1000);

            // For a delay of 2.5 s, sleepTime is 2500; the loop shows "2 seconds" then "1 seconds"
            // and stops at t = 2000, and the remaining 500 ms is slept below.
            int t = 0;
            for (; t < sleepTime - 1000; t += 1000)
            {
                Result = "Delaying for " + ((sleepTime - t) / 1000).ToString() + " seconds";

                //Do it in increments of 1 second
                Thread.Sleep(1000);
            }

            // Last little bit
            if (sleepTime > t)
            {
                // Only an exact one-second remainder gets its own message; for a delay of 3 s the
                // loop stops at t = 2000 and this shows "Delaying for 1 second".
                if (sleepTime - t == 1000)
                    Result = "Delaying for 1 second";
                Thread.Sleep(sleepTime - t);
            }

            DateTime stop = DateTime.Now;
            TimeSpan duration = stop - start;
            WriteToLog(logFileName, "Delay\t" + start.ToString() + "\t" + duration.TotalMilliseconds.ToString("F0"));

            ScriptActive = false;
            // Result changes to "Done" only after ScriptActive is cleared.
            Result = "Done";
            return "Done";
        }

        public override void Save(string file)
        {
            try
            {
                StreamWriter output = new System.IO.StreamWriter(file, true);
                output.WriteLine("Delay\t" + delay.ToString());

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
