/*
 * Holds a serializable connection profile that adds to BaseProfile the firmware, bootloader, head,
 * production, record and EEPROM file paths, the last IP address, five integer presets and a list
 * of supported device types. The == operator compares a chosen set of base fields plus two of
 * these paths and the count of Parameters. Clone builds a new profile whose parameter list and
 * device array are new objects, so later edits to the clone's list or array do not reach the
 * source. A separate method reports whether the profile carries one of two reserved names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Forms;
using CommsLibrary;

namespace WPFLibrary.Profiles
{
    [Serializable()]
    public class ChameleonProfile : BaseProfile
    {
        string lastConnectedIPAddress;
        string upgradeFilePath;
        string upgradeBootLoaderFilePath;
        string upgradeHeadFilePath;
        string productionFilePath;
        private string recordFilePath;
        private string eepromFilePath;
        int presetValue1;
        int presetValue2;
        int presetValue3;
        int presetValue4;
        int presetValue5;

        /// <summary>
        /// Hidden from the property grid by the Browsable attribute on its property; Clone gives
        /// the copy its own array.
        /// </summary>
        private DeviceType[] supportedDevices;

        /// <summary>
        /// Description text is shown by a PropertyGrid, and Browsable(false) keeps this entry out
        /// of it.
        /// </summary>
        [System.ComponentModel.Description("The last IP address to successfully connect.")]
        [Browsable(false)]
        public string LastConnectedIPAddress
        {
            get => lastConnectedIPAddress;
            set => lastConnectedIPAddress = value;
        }

        [Description("The path and filename of the firmware upgrade image.")]
        public string UpgradeFilePath
        {
            get => upgradeFilePath;
            set => upgradeFilePath = value;
        }

        [Description("The path and filename of the bootloader upgrade image.")]
        public string UpgradeBootLoaderFilePath
        {
            get => upgradeBootLoaderFilePath;
            set => upgradeBootLoaderFilePath = value;
        }

        [Description("The path and filename of the Head upgrade image.")]
        public string UpgradeHeadFilePath
        {
            get => upgradeHeadFilePath;
            set => upgradeHeadFilePath = value;
        }

        [Description("The path and filename of the Production tool file.")]
        public string ProductionFilePath
        {
            get => productionFilePath;
            set => productionFilePath = value;
        }

        [Description("The path and filename of the last file used for recording CSV data from the 'Record' function")]
        public string RecordFilePath
        {
            get => recordFilePath;
            set => recordFilePath = value;
        }

        [Description("The path and filename of the EEPROM file.")]
        public string EEPROMFilePath
        {
            get => eepromFilePath;
            set => eepromFilePath = value;
        }

        /// <summary>
        /// The five presets are plain integers with no range checks; they are copied by Clone but
        /// not compared by ==.
        /// </summary>
        public int PresetValue1
        {
            get => presetValue1;
            set => presetValue1 = value;
        }
        public int PresetValue2
        {
            get => presetValue2;
            set => presetValue2 = value;
        }
        public int PresetValue3
        {
            get => presetValue3;
            set => presetValue3 = value;
        }
        public int PresetValue4
        {
            get => presetValue4;
            set => presetValue4 = value;
        }
        public int PresetValue5
        {
            get => presetValue5;
            set => presetValue5 = value;
        }


        [Browsable(false)]
        public DeviceType[] SupportedDevices
        {
            get => supportedDevices;
            set => supportedDevices = value;
        }

        /// <summary>
        /// Case-sensitive exact match against two fixed names; any other name, including a
        /// different letter case, gives false.
        /// </summary>
        protected override bool ProfileHasPriorityName()
        {
            string elementsServiceProfileName = "ElementsServiceProfile";
            string FidelityHPprofileName = "FidelityHPServiceProfile";

            return ProfileName == FidelityHPprofileName || ProfileName == elementsServiceProfileName;
        }

        /// <summary>
        /// When either side is null the result is true only if both are null. Parameters are
        /// compared by count alone, so two profiles with the same number of differing parameters
        /// compare equal. The IP address, the record, EEPROM, bootloader and head paths, the
        /// presets and the devices are not compared, so a clone with PresetValue1 changed from 3 to
        /// 5 still compares equal.
        /// </summary>
        public static bool operator ==(ChameleonProfile lhs, ChameleonProfile rhs)
        {
            if (rhs is null || lhs is null)
                return lhs is null && rhs is null;

            return (lhs.DateOfCreation == rhs.DateOfCreation &&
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
                lhs.Parameters.Count == rhs.Parameters.Count);
        }

        /// <summary>
        /// Defined as the negation of == so the two operators always agree.
        /// </summary>
        public static bool operator !=(ChameleonProfile lhs, ChameleonProfile rhs)
        {
            return !(lhs == rhs);
        }

        // override object.Equals
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }


        // override object.GetHashCode
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Copies the fields that == compares, so a fresh clone compares equal to its source, and
        /// the IP address, record, EEPROM, bootloader and head paths, presets and supported devices.
        /// </summary>
        public ChameleonProfile Clone()
        {
            ChameleonProfile newProfile = new ChameleonProfile();
            newProfile.DateOfCreation = DateOfCreation;
            newProfile.Priority = Priority;
            newProfile.ProfileName = ProfileName;
            newProfile.DataDestination = DataDestination;
            newProfile.LastConnectedPortBaudRate = LastConnectedPortBaudRate;
            newProfile.LastConnectedPort = LastConnectedPort;
            newProfile.LastLaserConnection = LastLaserConnection;
            newProfile.AverageQueryTime = AverageQueryTime;
            newProfile.ProfileDescription = ProfileDescription;
            newProfile.SearchForPort = SearchForPort;
            newProfile.StorageDisabled = StorageDisabled;
            newProfile.StorageFormat = StorageFormat;
            newProfile.StorageOverwrite = StorageOverwrite;
            newProfile.StorageSizeLimit = StorageSizeLimit;


            // A new list of new ParameterData objects is built from each entry's values, so
            // adding, removing or editing parameters on the clone leaves the source unchanged; the
            // source's Parameters must not be null.
            newProfile.Parameters = new List<ParameterData>();
            foreach (ParameterData data in Parameters)
            {
               ParameterData  newData = new ParameterData(data.Description, data.DeviceType, data.DeviceID, data.FunctionPrefix, data.Function, data.LineColor, data.List, data.RetrievalFrequency);
               newProfile.Parameters.Add( newData);
            }

            newProfile.productionFilePath = productionFilePath;
            newProfile.upgradeFilePath = upgradeFilePath;
            newProfile.lastConnectedIPAddress = lastConnectedIPAddress;
            newProfile.upgradeBootLoaderFilePath = upgradeBootLoaderFilePath;
            newProfile.upgradeHeadFilePath = upgradeHeadFilePath;
            newProfile.recordFilePath = recordFilePath;
            newProfile.eepromFilePath = eepromFilePath;
            newProfile.presetValue1 = presetValue1;
            newProfile.presetValue2 = presetValue2;
            newProfile.presetValue3 = presetValue3;
            newProfile.presetValue4 = presetValue4;
            newProfile.presetValue5 = presetValue5;
            // A null array stays null; otherwise Array.Clone gives a new array holding the same
            // elements.
            newProfile.supportedDevices = supportedDevices == null ? null : (DeviceType[])supportedDevices.Clone();
            return newProfile;
        }
    }
}
