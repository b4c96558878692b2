namespace WPFLibrary
{
    /// <summary>
    /// The query/command facts of one command tree row: whether it can be queried ("?" prefix) or
    /// set ("=" suffix), its value type and range, and the extra descriptor field.
    /// </summary>
    public class CommandQuery
    {
        public CommandQuery(bool isQuery, bool isCommand, DataTypes type, double max, double min, string extra)
        {
            IsQuery = isQuery;
            IsCommand = isCommand;
            Type = type;
            Max = max;
            Min = min;
            Extra = extra;
        }

        public bool IsQuery { get; }

        public bool IsCommand { get; }

        public DataTypes Type { get; }

        public double Max { get; }

        public double Min { get; }

        public string Extra { get; }
    }
}
