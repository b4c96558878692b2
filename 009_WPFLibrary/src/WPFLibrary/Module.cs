using System.Collections.Generic;

namespace WPFLibrary
{
    /// <summary>
    /// One node of the command tree read from ?SYS:CMDTSV. Path is the raw path that child lines
    /// are matched against, CommandPath the path sent to the device.
    /// </summary>
    public class Module
    {
        public string Name { get; set; } = string.Empty;

        public string Path { get; set; } = string.Empty;

        public string CommandPath { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// True when the line ends at this node, so Command holds its query/command facts.
        /// </summary>
        public bool HasParameter { get; set; }

        public CommandQuery Command { get; set; }

        public List<Module> Children { get; set; } = new List<Module>();
    }
}
