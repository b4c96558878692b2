/*
 * Describes one device parameter to be read and displayed. Its configuration fields say which
 * device type and ID answers it, the prefix and function string used to query it, how often to
 * read it, how many decimals to show and what colour to draw it in. Properties marked XmlIgnore
 * hold runtime state instead, such as the latest reading, whether it parsed, its time stamp and
 * the matching Device, so XML serialization carries only the configuration. Setting Text parses a
 * reading and reformats it with the current DecimalPoints, while CompareTo and ToString both work
 * on Function.
 */
using System;
using CommsLibrary;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Windows.Media;

namespace WPFLibrary
{
    [Serializable]
    public class ParameterData : IComparable
    {
        private string description = String.Empty;
        private DeviceType deviceType;
        private int deviceID = 1;
        private string functionPrefix = "?";
        private string function = "NoFunction";
        private bool list = true;
        private uint retrievalFrequency = 5;
        /// <summary>
        /// Kept in step with decimalPoints by the DecimalPoints setter; the two defaults agree (2
        /// places, "F2").
        /// </summary>
        private string decimalPointFormatter = "F2";
        private uint decimalPoints = 2;
        /// <summary>
        /// Set when the object is created, so it holds the creation time until TimeStamp is
        /// assigned.
        /// </summary>
        private DateTime timeStamp = DateTime.Now;

        private string text = String.Empty;
        /// <summary>
        /// Last successfully parsed value; a failed parse of Text leaves it unchanged.
        /// </summary>
        private float data;
        private bool dataValid;
        private Color lineColor = Colors.Black;
        private bool deviceFound;
        private int deviceInstance;

        private Device device;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; every field keeps its default.
        /// </summary>
        public ParameterData()
        {
        }

        /// <summary>
        /// DecimalPoints stays at 2, LineColor stays black, and the runtime fields keep their
        /// defaults.
        /// </summary>
        public ParameterData(
            string Description, 
            DeviceType DeviceType, 
            int DeviceID, 
            string FunctionPrefix, 
            string Function, 
            bool List, 
            uint RetrieveFrequency)
        {
            description = Description;
            deviceType = DeviceType;
            deviceID = DeviceID;
            functionPrefix = FunctionPrefix;
            function = Function;
            list = List;
            retrievalFrequency = RetrieveFrequency;
        }

        /// <summary>
        /// As the seven-argument form, with the colour the parameter is drawn in.
        /// </summary>
        public ParameterData(string Description, DeviceType DeviceType, int DeviceID, string FunctionPrefix,
            string Function, Color LineColor, bool List, uint RetrieveFrequency)
            : this(Description, DeviceType, DeviceID, FunctionPrefix, Function, List, RetrieveFrequency)
        {
            lineColor = LineColor;
        }

        /// <summary>
        /// Description texts are shown by property browsers, while the runtime properties below are
        /// hidden from them with Browsable(false).
        /// </summary>
        [Description("The description of the parameter.")]
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        [Description("The type of hardware device used to acquire the parameter value.")]
        public DeviceType DeviceType
        {
            get { return deviceType; }
            set { deviceType = value; }
        }

        [Description("The ID of hardware device used to acquire the parameter value.")]
        public int DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

        [Description("The character(s) to be used as a prefix to the function string used to acquire the parameter value.\r\n eg. ? or ?SEED:")]
        public string FunctionPrefix
        {
            get { return functionPrefix; }
            set { functionPrefix = value; }
        }

        [Description("The function string sent to the device to acquire the parameter value.")]
        public string Function
        {
            get { return function; }
            set { function = value; }
        }

        [Description("Enable or Disable the display of the parameter on the Details list of the GUI.")]
        public bool List
        {
            get { return list; }
            set { list = value; }
        }

        [Description("The number of seconds to wait between each retrieval of parameter data from the Device.")]
        public uint RetrievalFrequency
        {
            get { return retrievalFrequency; }
            set { retrievalFrequency = value; }
        }

        [Description("The number of decimal points to use when storing or displaying the parameter.")]
        public uint DecimalPoints
        {
            get { return decimalPoints; }
            set 
            { 
                decimalPoints = value;
                // For example, setting 3 makes the formatter "F3", so a later Text of "1.5" shows
                // as "1.500"; text that is already stored is not reformatted.
                decimalPointFormatter = "F" + value.ToString();
            }
        }

        [Description("The colour of the parameter's line on a graph.")]
        public Color LineColor
        {
            get { return lineColor; }
            set { lineColor = value; }
        }

        /// <summary>
        /// The parameter's name, which is its function string, e.g. "PSU:VOLTS"; a CSV column is
        /// headed FunctionPrefix + Name.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string Name
        {
            get { return function; }
        }

        /// <summary>
        /// Set once the device that answers this parameter has been found; until then it is not read.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public bool DeviceFound
        {
            get { return deviceFound; }
            set { deviceFound = value; }
        }

        /// <summary>
        /// Index of the found device in Devices.DeviceArray[(int)DeviceType].
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public int DeviceInstance
        {
            get { return deviceInstance; }
            set { deviceInstance = value; }
        }

        [XmlIgnore]
        [Browsable(false)]
        public DateTime TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public string Text
        {
            get { return text; }
            set 
            {
                text = value;
                float convertedData = -1.0F;
                // With 2 decimal points, "3.14159" is stored as 3.14159 in Data, shown as "3.14",
                // and marks DataValid true; a non-number keeps its raw text, sets DataValid false
                // and leaves Data as it was.
                if (float.TryParse(value, out convertedData))
                {
                    data = convertedData;
                    text = convertedData.ToString(decimalPointFormatter);
                    dataValid = true;
                }
                else
                {
                    dataValid = false;
                }
            }
        }

        [Browsable(false)]
        [XmlIgnore]
        public float Data
        {
            get { return data; }
            set
            {
                data = value;
                // Uses plain ToString rather than the decimal formatter, and leaves DataValid
                // untouched.
                text = value.ToString();
            }
        }

        [XmlIgnore]
        [Browsable(false)]
        public bool DataValid
        {
            get { return dataValid; }
            set { dataValid = value; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public Device Device
        {
            get { return device; }
            set { device = value; }
        }

        /// <summary>
        /// Used for Sorting of objects in an ArrayList
        /// </summary>
        public int CompareTo(object obj)
        {
            // obj must be a non-null ParameterData, or the cast or the Function read throws;
            // ordering is String.Compare on the function strings under the current culture, with
            // case taken into account.
            ParameterData test = (ParameterData)obj;
            return String.Compare(this.function, test.Function);
        }

        public override string ToString()
        {
            // Controls that display the object without a template therefore show its function
            // string.
            return function;
        }
    }

}
