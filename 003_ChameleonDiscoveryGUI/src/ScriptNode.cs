using System.ComponentModel;

namespace ChameleonDiscoveryGUI
{
    /// <summary>
    /// One step of a script in ScriptForm: the text shown for it, the result of its last run,
    /// whether it is running, and how it runs, logs and saves itself.
    /// </summary>
    public abstract class ScriptNode : INotifyPropertyChanged
    {
        public abstract string ScriptStep { get; set; }
        public abstract string Result { get; set; }
        public abstract bool ScriptActive { get; set; }

        public abstract string Execute(string logFileName);
        public abstract void Save(string file);

        /// <summary>Appends one line to the run's log, as ScriptForm does for its own lines.</summary>
        public void WriteToLog(string fileName, string text)
        {
            ScriptForm.WriteToLog(fileName, text);
        }

        #region property changed event implementation
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion
    }
}
