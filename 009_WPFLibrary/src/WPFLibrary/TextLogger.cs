/*
 * Base for text-file loggers: Open and Close do nothing here, and Dispose just calls Close.
 */
using System;

namespace WPFLibrary
{
    class TextLogger : IDisposable
    {
        protected DataLogger logger;
        /// <summary>
        /// Static, so shared by every TextLogger instance.
        /// </summary>
        protected static Boolean isOpen = false;
        protected const string delimiter = ",";

        public TextLogger() { }

        public virtual void Open(string textFileFullPath) { }

        public virtual void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }
}
