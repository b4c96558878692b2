// Stand-in for the VISA COM resource manager (Ivi.Visa.Interop), which no registry here serves.
// It is a device driver: by default no instrument is attached and a search finds nothing;
// a test may attach resource names through Attached.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop
{
    public interface IResourceManager3
    {
        string[] FindRsrc(string expression);
    }

    public class ResourceManager : IResourceManager3
    {
        /// <summary>Resource names of the instruments attached to this stand-in.</summary>
        public static List<string> Attached { get; } = new List<string>();

        /// <summary>Matches the resource-name part of a VISA expression ('?' one character, '*' any run); an attribute filter in braces is not read.</summary>
        public string[] FindRsrc(string expression)
        {
            string name = expression.Split('{')[0];
            string pattern = "^" + Regex.Escape(name).Replace("\\?", ".").Replace("\\*", ".*") + "$";
            return Attached.Where(r => Regex.IsMatch(r, pattern)).ToArray();
        }
    }
}
