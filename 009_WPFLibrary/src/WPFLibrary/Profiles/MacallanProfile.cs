/*
 * Extends BaseProfile with calibration, firmware, production, EEPROM, pump map and wavelength file
 * paths, pump sweep values and a SupportedDevices array. A static prompt string, shared by every
 * instance, selects which three reserved profile names ProfileHasPriorityName accepts when
 * Priority is set. The == and != operators compare a subset of settings plus the parameter count,
 * and Equals and GetHashCode keep the inherited identity behaviour. Clone copies these extra
 * fields along with the base settings.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using CommsLibrary;

namespace WPFLibrary.Profiles
{
    /// <summary>
    /// Defines additional fields for tools specific to the Macallan or Skye operation. These additional fields can be for example
    /// file locations for the backup of EEPROM contents
    /// </summary>
     [Serializable]
    public class MacallanProfile : BaseProfile
    {
        #region Variable declaration

        [Description("Connected Laser Command Prompt.")]

        public static string LaserPromptConnected
        {
            // Static, so it holds one value for the whole process and every MacallanProfile reads
            // it when its Priority is assigned. It defaults to MACALLAN_PROMPT, and only a value
            // equal to GROUSE_PROMPT changes the reserved names.
            get { return laserPromptConnected; }
            set { laserPromptConnected = value; }
        }
        /// <summary>
        /// The initializer can refer to MACALLAN_PROMPT, declared below it, because constants are
        /// resolved at compile time.
        /// </summary>
        static private string laserPromptConnected = MACALLAN_PROMPT;
        public const string MACALLAN_PROMPT = "CHAMELEON>";
        /// <summary>
        /// This constant is private, so callers switch to the alternative names by assigning an
        /// equal string to LaserPromptConnected.
        /// </summary>
        const string GROUSE_PROMPT = "GROUSE>";

        /// <summary>
        /// Paths default to null and are written to XML only when set.
        /// </summary>
        [Description("The path and file name of the AOM calibration file used to determine the strings sent to all AOM devices")]
        public string AOMCalibrationFilePath
        {
            get { return aomCalibrationFilePath; }
            set { aomCalibrationFilePath = value; }
        }
        private string aomCalibrationFilePath;

        [Description("The path and filename of the firmware upgrade image.")]
        public string UpgradeFilePath
        {
            get { return upgradeFilePath; }
            set { upgradeFilePath = value; }
        }
        private string upgradeFilePath;

        [Description("The path and filename of the bootloader upgrade image.")]
        public string UpgradeBootLoaderFilePath
        {
            get { return upgradeBootLoaderFilePath; }
            set { upgradeBootLoaderFilePath = value; }
        }
        private string upgradeBootLoaderFilePath;

        [Description("The path and filename of the Seed upgrade image.")]
        public string UpgradeSeedFilePath
        {
            get { return upgradeSeedFilePath; }
            set { upgradeSeedFilePath = value; }
        }
        private string upgradeSeedFilePath;

        [Description("The path and filename of the Seed bootloader upgarde image.")]
        public string UpgradeSeedBootLoaderFilePath
        {
            get { return upgradeSeedBootLoaderFilePath; }
            set { upgradeSeedBootLoaderFilePath = value; }
        }
        private string upgradeSeedBootLoaderFilePath;

        [Description("The path and filename of the Production tool file.")]
        public string ProductionFilePath
        {
            get { return productionFilePath; }
            set { productionFilePath = value; }
        }
        /// <summary>
        /// One of the three paths of this type that == compares.
        /// </summary>
        private string productionFilePath;

        [Description("The path and filename of the last file used for recording CSV data from the 'Record' function")]
        public string RecordFilePath
        {
            get { return recordFilePath; }
            set { recordFilePath = value; }
        }
        private string recordFilePath;

        [Description("The start current used in Pump Production tool.")]
        public double ProductionPumpStartCurrent
        {
            get { return productionPumpStartCurrent; }
            set { productionPumpStartCurrent = value; }
        }
        /// <summary>
        /// The pump values are zero until they are assigned or loaded from XML. Clone copies them,
        /// but == does not compare them.
        /// </summary>
        private double productionPumpStartCurrent;

        [Description("The end current used in Pump Production tool.")]
        public double ProductionPumpEndCurrent
        {
            get { return productionPumpEndCurrent; }
            set { productionPumpEndCurrent = value; }
        }
        private double productionPumpEndCurrent;

        [Description("The current increments used in Pump Production tool.")]
        public double ProductionPumpCurrentIncrements
        {
            get { return productionPumpCurrentIncrements; }
            set { productionPumpCurrentIncrements = value; }
        }
        private double productionPumpCurrentIncrements;

        [Description("The current sweep interval used in Pump Production tool in seconds.")]
        public int ProductionPumpCurrentInterval
        {
            get { return productionPumpCurrentInterval; }
            set { productionPumpCurrentInterval = value; }
        }
        private int productionPumpCurrentInterval;

        [Description("The path and filename of the EEPROM file.")]
        public string EEPROMFilePath
        {
            get { return eepromFilePath; }
            set { eepromFilePath = value; }
        }
        private string eepromFilePath;

        [Description("The path and filename of the file use to store the Pump map.")]
        public string PumpMapFilePath
        {
            get { return pumpMapFilePath; }
            set { pumpMapFilePath = value; }
        }
        private string pumpMapFilePath;

        [Description("The path and filename of the file use to store the wavelength Calibration results.")]
        public string WavelengthCalibrationFilePath
        {
            get { return wavelengthCalibrationFilePath; }
            set { wavelengthCalibrationFilePath = value; }
        }
        private string wavelengthCalibrationFilePath;

        /// <summary>
        /// Serialized as an XML array. It is copied by Clone but not compared by the equality
        /// operators.
        /// </summary>
        [Browsable(false)]
        public CommsLibrary.DeviceType[] SupportedDevices
        {
            get { return supportedDevices; }
            set { supportedDevices = value; }
        }
        private CommsLibrary.DeviceType[] supportedDevices;


        #endregion

        #region Methods

        protected override bool ProfileHasPriorityName()
        {
            // For example, with the default prompt "DiscoveryServiceProfile" can hold priority.
            // Once LaserPromptConnected equals GROUSE_PROMPT, only the Grouse names can, and a
            // profile named "DiscoveryServiceProfile" gets false.
            string DefaultProfile = "DiscoveryDefaultProfile";
            string ServiceProfile = "DiscoveryServiceProfile";
            // All three names are replaced together, so the accepted set always comes from one
            // family.
            string SupervisorProfile = "DiscoverySupervisorProfile";
                
            // This is an ordinal, case-sensitive comparison; any other prompt, including null,
            // keeps the Discovery names.
            if (LaserPromptConnected == GROUSE_PROMPT)
            {
                DefaultProfile = "GrouseDefaultProfile";
                ServiceProfile = "GrouseServiceProfile";
                SupervisorProfile = "GrouseSupervisorProfile";
            }

            // Evaluated only when Priority is assigned, so a later change of prompt does not alter
            // priorities already stored.
            return (ProfileName == DefaultProfile) || (ProfileName == ServiceProfile) || (ProfileName == SupervisorProfile);

        }

        /// <summary>
        /// Allows comparison for equality of two MacallanProfile objects
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator ==(MacallanProfile lhs, MacallanProfile rhs)
        {
            // Null handling is the same as in the other profile types: the result is equal only
            // when both sides are null.
            if (ReferenceEquals(rhs, null) || ReferenceEquals(lhs, null))
                return ReferenceEquals(lhs, rhs);

            // Apart from the production, upgrade and seed upgrade paths, none of this type's
            // fields are compared. Two profiles that differ in calibration, pump, EEPROM, map or
            // wavelength settings therefore still compare equal, and parameters count only by
            // number.
            return lhs.DateOfCreation == rhs.DateOfCreation &&
                lhs.priority == rhs.priority &&
                lhs.ProfileName == rhs.ProfileName &&
                lhs.DataDestination == rhs.DataDestination &&
                lhs.LastConnectedPortBaudRate == rhs.LastConnectedPortBaudRate &&
                lhs.LastConnectedPort == rhs.LastConnectedPort &&
                lhs.LastLaserConnection == rhs.LastLaserConnection &&
                lhs.AverageQueryTime == rhs.AverageQueryTime &&
                lhs.productionFilePath == rhs.productionFilePath &&
                lhs.ProfileDescription == rhs.ProfileDescription &&
                lhs.SearchForPort == rhs.SearchForPort &&
                lhs.StorageDisabled == rhs.StorageDisabled &&
                lhs.StorageFormat == rhs.StorageFormat &&
                lhs.StorageOverwrite == rhs.StorageOverwrite &&
                lhs.StorageSizeLimit == rhs.StorageSizeLimit &&
                lhs.upgradeFilePath == rhs.upgradeFilePath &&
                lhs.upgradeSeedFilePath == rhs.upgradeSeedFilePath &&
                lhs.Parameters.Count == rhs.Parameters.Count;
        }

        /// <summary>
        /// compares two objects for non-equality
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator !=(MacallanProfile lhs, MacallanProfile rhs)
        {
            // Negates ==, so it has the same null rules and field subset.
            return !(lhs == rhs);
        }

        /// <summary>
        /// Identity-based, so a list search or dictionary lookup finds only the same instance, even
        /// when == reports equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Shallow Clone method to create a copy of the current Profile object
        /// </summary>
        public MacallanProfile Clone()
        {
            // Hides BaseProfile.Clone and copies the base settings plus the fields of this type,
            // including the calibration, EEPROM, pump and record settings and
            // SupportedDevices.
            MacallanProfile copy = new MacallanProfile();
            // Base settings go through the public setters. Setting ProfileName raises
            // PropertyChanged on the new copy, which has no listeners yet.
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
            // A new list with new entries, so the copy's parameters can be edited independently;
            // Parameters must not be null.
            copy.Parameters = new List<ParameterData>();

            foreach (var item in Parameters)
            {
                ParameterData parameterData = new ParameterData(item.Description, item.DeviceType,
                    item.DeviceID, item.FunctionPrefix, item.Function, item.LineColor, item.List,
                    item.RetrievalFrequency);
                copy.Parameters.Add(parameterData);
            }

            // This type's fields are assigned directly; strings and numbers need no further
            // copying to stay independent.
            copy.productionFilePath = productionFilePath;
            copy.upgradeFilePath = upgradeFilePath;
            copy.upgradeSeedFilePath = upgradeSeedFilePath;
            copy.aomCalibrationFilePath = aomCalibrationFilePath;
            copy.upgradeBootLoaderFilePath = upgradeBootLoaderFilePath;
            copy.upgradeSeedBootLoaderFilePath = upgradeSeedBootLoaderFilePath;
            copy.recordFilePath = recordFilePath;
            copy.productionPumpStartCurrent = productionPumpStartCurrent;
            copy.productionPumpEndCurrent = productionPumpEndCurrent;
            copy.productionPumpCurrentIncrements = productionPumpCurrentIncrements;
            copy.productionPumpCurrentInterval = productionPumpCurrentInterval;
            copy.eepromFilePath = eepromFilePath;
            copy.pumpMapFilePath = pumpMapFilePath;
            copy.wavelengthCalibrationFilePath = wavelengthCalibrationFilePath;
            // A new array with the same elements, or null when the source is null.
            copy.supportedDevices = supportedDevices == null ? null : (CommsLibrary.DeviceType[])supportedDevices.Clone();
            return copy;
        }
        #endregion
    }
}
