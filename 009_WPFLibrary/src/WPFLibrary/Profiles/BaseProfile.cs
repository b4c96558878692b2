/*
 * Holds the settings of one laser configuration and saves or loads them as an XML file named after
 * the profile in the shared ProfilePath folder. SerializeProfile writes the runtime type, so
 * derived profiles keep their extra fields. Each DeserializeProfile overload builds a serializer
 * for one concrete type and returns the result through an out parameter together with a success
 * flag. Priority is filtered through the virtual ProfileHasPriorityName, which derived types
 * override to reserve certain names. Clone builds a new instance with a fresh parameter list, and
 * a few setters raise PropertyChanged so bound views refresh.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Xml.Serialization;

namespace WPFLibrary.Profiles
{
    /// <summary>
    /// A Profile holds all the particular settings for a particular laser configuration. The base class is derived
    /// for a particular laser or series of projects
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(MacallanProfile))]
    public class BaseProfile : INotifyPropertyChanged
    {
        #region Variable Declaration
        /// <summary>
        /// Static, so every profile of every type shares one folder, and changing it redirects all
        /// later saves. SerializeProfile appends a backslash, the ProfileName and ".xml" to it, and
        /// the folder must already exist.
        /// </summary>
        [Description("The path where the Profile is stored.")]
        public static string ProfilePath
        {
            get { return profilePath; }
            set { profilePath = value; }
        }
        static private string profilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Lumaris\\Glasgow GUI";

        /// <summary>
        /// Starts as null, but Name, ParameterCount, Clone and the derived equality operators all
        /// read it, so it has to be assigned before any of them runs. The setter raises
        /// PropertyChanged only when the whole list is replaced; adding to or removing from the
        /// existing list raises nothing.
        /// </summary>
        [Description("A collection of Parameter objects associated with this Profile."), Browsable(false)]
        public List<ParameterData> Parameters
        {
            get { return parameters; }
            set
            {
                parameters = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Parameters"));
            }
        }
        private List<ParameterData> parameters;

        [Description("The name of the profile followed by the number of associated parameters. " +
                     "Used for display purposes on Profile Manager."), XmlIgnore, Browsable(false)]
        public string Name
        {
            // Composed on every read. For example, ProfileName "Service" with three parameters
            // gives "Service, 3 parameters". It is not saved to XML because it is derived.
            get { return profileName + ", " + parameters.Count + " parameters"; }
            // The assigned value is discarded; setting Name only tells bindings to read the
            // composed text again.
            set { OnPropertyChanged(new PropertyChangedEventArgs("Name")); }
        }

        [Description("The name of the Profile. This is used to uniquely identify the Profile and is the name of the " +
                     "associated file.")]
        public string ProfileName
        {
            get { return profileName; }
            set
            {
                // Also raises Name, because Name is built from this field and would otherwise show
                // a stale label.
                profileName = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ProfileName"));
                OnPropertyChanged(new PropertyChangedEventArgs("Name"));
            }
        }
        /// <summary>
        /// A profile whose name is never set is saved as this.xml under ProfilePath.
        /// </summary>
        private string profileName = "this";

        /// <summary>
        /// Not saved, and set to the time of construction, so a profile loaded from XML holds its
        /// load time here.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public DateTime TimeStamp
        {
            get { return timeStamp; }
            set { timeStamp = value; }
        }

        [Description("Describes the purpose and content of the Profile.")]
        public string ProfileDescription
        {
            get { return profileDescription; }
            set { profileDescription = value; }
        }
        private DateTime timeStamp = DateTime.Now;
        private string profileDescription = string.Empty;

        [Description("Indicates whether the Profile is a default Profile. If True it means the Profile cannot be altered " +
                     "or deleted by the GUI Profile Manager tool.")]
        public bool Priority
        {
            get { return priority; }
            // Stores true only when true is assigned and ProfileHasPriorityName agrees. The base
            // check always agrees, while the derived types shown accept true only for their
            // reserved names. The check runs once, at assignment, so renaming the profile
            // afterwards leaves the stored flag unchanged.
            set { priority = value && ProfileHasPriorityName(); }
        } public bool priority = false;

        [Description("The date and time the Profile was created by the Profile Manager tool.")]
        public DateTime DateOfCreation
        {
            get { return dateOfCreation; }
            set { dateOfCreation = value; }
        }
        /// <summary>
        /// Remains DateTime.MinValue until it is assigned or loaded. It is saved to XML and
        /// compared by the derived equality operators.
        /// </summary>
        private DateTime dateOfCreation;

        [Description("The format of the data that will be recorded by the logging function.\r\n" +
                     "HDF5 is a binary, fast access, highly compact format. This is the default format.\r\n" +
                     "CSV is a comma separated text format.")]
        public StorageFormats StorageFormat
        {
            get { return storageFormat; }
            set { storageFormat = value; }
        }
        private StorageFormats storageFormat = StorageFormats.HDF5;

        [Description("The path and file name to be used for the storage of the retrieved data.")]
        public string DataDestination
        {
            get { return dataDestination; }
            set { dataDestination = value; }
        }
        private string dataDestination = string.Empty;

        [Description("Defines the size limit of the destination storage file in megabytes.\r\n" +
                     "If the size limit is reached, the GUI will behave as defined in the StorageOverWrite property.")]
        public uint StorageSizeLimit
        {
            get { return storageSizeLimit; }
            set { storageSizeLimit = value; }
        }
        /// <summary>
        /// Counted in megabytes, with a default of 10; as an unsigned value it cannot hold a
        /// negative limit.
        /// </summary>
        private uint storageSizeLimit = 10;

        [Description("Defines the behaviour of the GUI if the StorageSizeLimit is reached.\r\n" +
                     "If ‘True’ the existing file (as defined in the DataDestination) will be deleted and a new file of the same " +
                     "name and path will be created.\r\n" +
                     "If ‘False’ the GUI will rename the existing file with a timestamp and will create a new file with the name " +
                     "specified in the DataDestination ")]
        public bool StorageOverwrite
        {
            get { return storageOverwrite; }
            set { storageOverwrite = value; }
        }
        private bool storageOverwrite = true;

        [Description("Completely Enables or Disables the storage of date to the DataDestination file.")]
        public bool StorageDisabled
        {
            get { return storageDisabled; }
            set { storageDisabled = value; }
        }
        private bool storageDisabled = false;

        [Description("Determines if data is to be stored if the laser is not connected.")]
        public bool StoreWithoutLaserConnected
        {
            get { return storeWithoutLaserConnected; }
            set { storeWithoutLaserConnected = value; }
        }
        private bool storeWithoutLaserConnected = false;

        [Description("The name of the structure to be used for the storage when there is no laser connection and " +
                     "StoreWithoutLaserConnection is true")]
        public string SecondaryStorageStructureName
        {
            get { return secondaryStorageStructureName; }
            set { secondaryStorageStructureName = value; }
        }
        private string secondaryStorageStructureName = "NOCONNECTION";

        [Description("The time it takes in milliseconds for the laser to reply to a query.")]
        public uint AverageQueryTime
        {
            get { return averageQueryTime; }
            set { averageQueryTime = value; }
        }
        private uint averageQueryTime = 10;

        [Description("Enables or disables whether the GUI is to scan through all RS232 ports to detect the presence of a Lumaris laser.")]
        public bool SearchForPort
        {
            get { return searchForPort; }
            set { searchForPort = value; }
        }
        private bool searchForPort = false;

        /// <summary>
        /// The LastConnected port settings remember the serial link as a group; the defaults
        /// describe COM1 at 19200 baud, 8 data bits, no parity and one stop bit. They are hidden
        /// from property grids but still saved to XML.
        /// </summary>
        [Browsable(false)]
        public string LastConnectedPort
        {
            get { return lastConnectedPort; }
            set { lastConnectedPort = value; }
        }
        private string lastConnectedPort = "COM1";

        [Browsable(false)]
        public int LastConnectedPortBaudRate
        {
            get { return lastConnectedBaudRate; }
            set { lastConnectedBaudRate = value; }
        }
        private int lastConnectedBaudRate = 19200;

        [Browsable(false)]
        public Parity LastConnectedPortParity
        {
            get { return lastConnectedParity; }
            set { lastConnectedParity = value; }
        }
        private Parity lastConnectedParity = Parity.None;

        [Browsable(false)]
        public StopBits LastConnectedPortStopBits
        {
            get { return lastConnectedStopBits; }
            set { lastConnectedStopBits = value; }
        }
        private StopBits lastConnectedStopBits = StopBits.One;

        [Browsable(false)]
        public int LastConnectedPortDataBits
        {
            get { return lastConnectedDataBits; }
            set { lastConnectedDataBits = value; }
        }
        private int lastConnectedDataBits = 8;

        [Browsable(false)]
        public int LastLaserConnection
        {
            get { return lastLaserConnection; }
            set { lastLaserConnection = value; }
        }
        private int lastLaserConnection;

        [Description("The path and filename of the export from graph file.")]
        public string ExportFromGraphFilePath
        {
            get { return exportFromGraphFilePath; }
            set { exportFromGraphFilePath = value; }
        }
        private string exportFromGraphFilePath = string.Empty;

        /// <summary>
        /// Not saved, since it is derived from Parameters; reading it while Parameters is null
        /// throws a NullReferenceException.
        /// </summary>
        [XmlIgnore]
        public int ParameterCount
        { get { return Parameters.Count; } }

        /// <summary>
        /// Selection state for list views. Its property is marked XmlIgnore, so it is never saved
        /// and a loaded profile starts unselected.
        /// </summary>
        private bool isSelected = false;
        [Browsable(false), XmlIgnore]
        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                isSelected = value;
                // update property change listeners
                OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Loads profile data from a XML file (should match the fileName field)
        /// </summary>
        /// <param name="profileToDeserialize"></param>
        /// <returns></returns>
        public bool DeserializeProfile(out BaseProfile profileToDeserialize, string fullPath)
        {
            // If the XML cannot be read, this fresh default instance is what reaches the caller
            // through the out parameter.
            BaseProfile profile = new BaseProfile();
            XmlSerializer x = new XmlSerializer(profile.GetType());
            // The reader is opened before the try block, so a missing, locked or badly named file
            // throws straight out of the method instead of returning false.
            TextReader r = new StreamReader(fullPath);
            try
            {
                // XmlSerializer reports malformed XML and an unexpected root element as
                // InvalidOperationException. A file saved from a MacallanProfile has a
                // MacallanProfile root element, so this serializer, built for BaseProfile, rejects
                // it and the method returns false; such files need the matching overload.
                profile = (BaseProfile)x.Deserialize(r);
            }
            catch (InvalidOperationException)
            {
                // The finally block still runs after this return, so the out parameter receives
                // the default instance and the reader is closed.
                return false;
            }
            finally
            {
                profileToDeserialize = profile;
                r.Close();
            }
           
            return true;
        }

          /// <summary>
        /// Loads profile data from a XML file (should match the fileName field)
        /// </summary>
        /// <param name="profileToDeserialize"></param>
        /// <returns></returns>
        public bool DeserializeProfile(out MacallanProfile profileToDeserialize, string fullPath)
        {
            // Follows the same pattern, but with a serializer for MacallanProfile, so the file's
            // root element must be MacallanProfile for the call to succeed.
            MacallanProfile profile = new MacallanProfile();
            XmlSerializer x = new XmlSerializer(profile.GetType());
            TextReader r = new StreamReader(fullPath);
            try
            {
                profile = (MacallanProfile)x.Deserialize(r);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                profileToDeserialize = profile;
                r.Close();
            }

            return true;
        }

        /// <summary>
        /// Loads profile data from a XML file (should match the fileName field)
        /// </summary>
        /// <param name="profileToDeserialize"></param>
        /// <returns></returns>
        public bool DeserializeProfile(out FidelityProfile profileToDeserialize, string fullPath)
        {
            // Uses a serializer for FidelityProfile. An ElementsProfile file has the same members
            // but a different root element name, so it fails here and returns false.
            FidelityProfile profile = new FidelityProfile();
            XmlSerializer x = new XmlSerializer(profile.GetType());
            TextReader r = new StreamReader(fullPath);
            try
            {
                profile = (FidelityProfile)x.Deserialize(r);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                profileToDeserialize = profile;
                r.Close();
            }

            return true;
        }

        /// <summary>
        /// Loads profile data from a XML file (should match the fileName field)
        /// </summary>
        /// <param name="profileToDeserialize"></param>
        /// <returns></returns>
        public bool DeserializeProfile(out ElementsProfile profileToDeserialize, string fullPath)
        { 
            // On failure the caller receives a new ElementsProfile with its defaults, which
            // include a null SupportedDevices array and a null Parameters list.
            ElementsProfile profile = new ElementsProfile();
            XmlSerializer x = new XmlSerializer(profile.GetType());
            TextReader r = new StreamReader(fullPath);
            try
            {
                profile = (ElementsProfile)x.Deserialize(r);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                profileToDeserialize = profile;
                r.Close();
            }

            return true;
        }

        /// <summary>
        /// Loads profile data from a XML file (should match the fileName field)
        /// </summary>
        /// <param name="profileToDeserialize"></param>
        /// <returns></returns>
        public bool DeserializeProfile(out ChameleonProfile profileToDeserialize, string fullPath)
        {
            // Only InvalidOperationException is caught here; any other exception propagates, and
            // the finally block still closes the reader.
            ChameleonProfile profile = new ChameleonProfile();
            XmlSerializer x = new XmlSerializer(profile.GetType());
            TextReader r = new StreamReader(fullPath);
            try
            {
                profile = (ChameleonProfile)x.Deserialize(r);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            finally
            {
                profileToDeserialize = profile;
                r.Close();
            }

            return true;
        }

        /// <summary>
        /// Serializes itself to an XML file.
        /// Used by the ProfileManager tool to store this profile.
        /// </summary>
        public void SerializeProfile()
        {
            // Uses the runtime type, so a derived profile writes its own extra fields under a root
            // element named after its type, which is what the matching DeserializeProfile overload
            // expects.
            XmlSerializer x = new XmlSerializer(this.GetType());
            // For example, ProfileName "Service" gives Service.xml inside ProfilePath. An existing
            // file with that name is overwritten, and a name containing characters that file names
            // cannot hold throws.
            TextWriter w = new StreamWriter(ProfilePath + "\\" + ProfileName + ".xml");
            x.Serialize(w, this);
            w.Close();
        }

        /// <summary>
        /// Provides a simple mechanism for different models of lasers to make distinctions between profiles
        /// that can or cannot be changed by the user
        /// </summary>
        /// <returns>True if the profile has an illegal name, false if the profile has a legal/non-priority name</returns>
        protected virtual bool ProfileHasPriorityName()
        {
            // The base rule accepts every name, so on a plain BaseProfile Priority simply stores
            // what is assigned.
            return true;
        }

        /// <summary>
        /// used by the GUI ProfilePicker to neatly display the ToString representation of each Profile.
        /// The base profile representation will be the profileName field
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return ProfileName;
        }

        /// <summary>
        /// Shallow Clone method to create a copy of the current Profile object
        /// </summary>
        public BaseProfile Clone()
        {
            // Always produces a plain BaseProfile. Derived types declare their own Clone, but a
            // call through a BaseProfile reference binds here and drops their extra fields.
            // Settings not assigned below, such as parity, stop bits, data bits, the secondary
            // storage settings and the export path, take the defaults of a new instance.
            BaseProfile copy = new BaseProfile();
            copy.DateOfCreation = DateOfCreation;
            copy.Priority = Priority;
            copy.ProfileName = ProfileName;
            copy.DataDestination = DataDestination;
            copy.LastConnectedPortBaudRate = LastConnectedPortBaudRate;
            copy.LastConnectedPort = LastConnectedPort;
            copy.LastLaserConnection = LastLaserConnection;
            copy.AverageQueryTime = AverageQueryTime;
            copy.ProfileDescription = ProfileDescription;
            copy.SearchForPort = SearchForPort;
            copy.StorageDisabled = StorageDisabled;
            copy.StorageFormat = StorageFormat;
            copy.StorageOverwrite = StorageOverwrite;
            copy.StorageSizeLimit = StorageSizeLimit;

            // The copy gets its own list and a new ParameterData for each entry, built from that
            // entry's values, so adding, removing or replacing entries on one profile does not
            // touch the other. A null Parameters list makes the foreach throw.
            copy.Parameters = new List<ParameterData>();

            foreach (var item in Parameters)
            {
                ParameterData parameterData = new ParameterData(item.Description, item.DeviceType,
                    item.DeviceID, item.FunctionPrefix, item.Function, item.LineColor, item.List,
                    item.RetrievalFrequency);
                copy.Parameters.Add(parameterData);
            }

            return copy;
        }

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            // Skips raising when no handler is attached, since invoking a null delegate would
            // throw.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }
        #endregion
        #endregion
    }
}
