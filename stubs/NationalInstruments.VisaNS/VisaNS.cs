// Stand-in for the VISA .NET driver (NationalInstruments.VisaNS), which no registry here serves.
// It is a device driver: by default no instrument is attached, so a search finds nothing and
// Open fails; a test attaches an instrument, a function from a query to its reply, by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NationalInstruments.VisaNS
{
    public class ResourceManager
    {
        static readonly ResourceManager local = new ResourceManager();
        static readonly Dictionary<string, Func<string, string>> attached = new Dictionary<string, Func<string, string>>();

        public static ResourceManager GetLocalManager()
        {
            return local;
        }

        public static void Attach(string resourceName, Func<string, string> instrument)
        {
            attached[resourceName] = instrument;
        }

        public static void DetachAll()
        {
            attached.Clear();
        }

        /// <summary>'?' matches one character and '*' any run, as in a VISA search expression.</summary>
        public string[] FindResources(string expression)
        {
            string pattern = "^" + Regex.Escape(expression).Replace("\\?", ".").Replace("\\*", ".*") + "$";
            return attached.Keys.Where(r => Regex.IsMatch(r, pattern)).ToArray();
        }

        public Session Open(string resourceName)
        {
            Func<string, string> instrument;
            if (!attached.TryGetValue(resourceName, out instrument))
                throw new ArgumentException("Resource not found: " + resourceName);
            return new MessageBasedSession(resourceName, instrument);
        }
    }

    public class Session : IDisposable
    {
        public string ResourceName { get; }
        protected bool disposed;

        protected Session(string resourceName)
        {
            ResourceName = resourceName;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public class MessageBasedSession : Session
    {
        readonly Func<string, string> instrument;

        internal MessageBasedSession(string resourceName, Func<string, string> instrument)
            : base(resourceName)
        {
            this.instrument = instrument;
        }

        public string Query(string command)
        {
            if (disposed)
                throw new ObjectDisposedException(ResourceName);
            return instrument(command);
        }
    }
}
