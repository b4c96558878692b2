/*
 * Defines two profile types with identical members. Each adds a last IP address, firmware and
 * bootloader image paths, production, record and EEPROM paths and a SupportedDevices array to the
 * BaseProfile settings. Both reserve the same two service profile names for Priority through
 * ProfileHasPriorityName. Their == and != operators compare a chosen subset of settings plus the
 * parameter count, while Equals and GetHashCode keep the inherited behaviour. Each Clone copies
 * the base settings, rebuilds the parameter list and copies every field of its own type.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using CommsLibrary;

namespace WPFLibrary.Profiles
{
    /// <summary>
    /// A profile specific to the Fidelity HP product. Stores the last IP address information in the same way 
    /// that the BaseProfile stores the serial port information.
    /// </summary>
     [Serializable]
    public class FidelityProfile : BaseProfile
    {
        #region Variable Declaration

        /// <summary>
        /// Kept alongside the serial port settings inherited from BaseProfile. It is copied by
        /// Clone but not compared by ==.
        /// </summary>
        [Description("The last IP address to successfully connect."), Browsable(false)]
        public string LastConnectedIPAddress
        {
            get { return lastConnectedIPAddress; }
            set { lastConnectedIPAddress = value; }
        }
        string lastConnectedIPAddress;

        /// <summary>
        /// The path properties only hold strings and default to null. XmlSerializer writes no
        /// element for a null string, so an unset path is still null after a save and reload.
        /// </summary>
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
        private string productionFilePath;

        [Description("The path and filename of the last file used for recording CSV data from the 'Record' function")]
        public string RecordFilePath
        {
            get { return recordFilePath; }
            set { recordFilePath = value; }
        }
        private string recordFilePath;

        [Description("The path and filename of the EEPROM file.")]
        public string EEPROMFilePath
        {
            get { return eepromFilePath; }
            set { eepromFilePath = value; }
        }
        private string eepromFilePath;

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

        /// <summary>
        /// Exact, case-sensitive match against two reserved names. For example,
        /// "FidelityHPServiceProfile" lets Priority become true, while "fidelityhpserviceprofile"
        /// or "MyProfile" leaves it false.
        /// </summary>
        protected override bool ProfileHasPriorityName()
        {
            string ElementsServiceProfile = "ElementsServiceProfile";
            string FidelityHPServiceProfile = "FidelityHPServiceProfile";

            // ProfileName is read at the moment Priority is assigned, so the name must already be
            // set for the check to pass.
            return (ProfileName == FidelityHPServiceProfile) || (ProfileName == ElementsServiceProfile);
        }

        /// <summary>
        /// Allows comparison for equality of two FidelityProfile objects
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator ==(FidelityProfile lhs, FidelityProfile rhs)
        {
            // Nulls are handled before any member is touched: two nulls are equal, and a single
            // null is unequal. ReferenceEquals is used because writing lhs == null here would call
            // this operator again and recurse.
            if (ReferenceEquals(rhs, null) || ReferenceEquals(lhs, null))
                return ReferenceEquals(lhs, rhs);

            // Compares the creation date, the public priority field, name, destination, baud rate,
            // port, laser connection, query time, description, search flag, storage settings, and
            // the production, upgrade and seed upgrade paths. Parameters are compared by count
            // only, so two profiles with three parameters each but different entries compare
            // equal. Both Parameters lists must be non-null.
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
        public static bool operator !=(FidelityProfile lhs, FidelityProfile rhs)
        {
            // Negation of ==, so the same null rules and field subset apply.
            return !(lhs == rhs);
        }

        /// <summary>
        /// Defers to the inherited Equals, which here is reference identity. Two separate profiles
        /// with the same settings are therefore == but not Equals, and List.Contains, IndexOf and
        /// dictionary keys use Equals. The overloaded operators are also picked by static type, so
        /// comparing through BaseProfile variables falls back to reference comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <summary>
        /// Follows Equals, not ==, so two profiles that are equal by the operator can still hash
        /// differently.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Shallow Clone method to create a copy of the current Profile object
        /// </summary>
        public FidelityProfile Clone()
        {
            // Hides BaseProfile.Clone and also copies the IP address, boot loader paths, record
            // and EEPROM paths and SupportedDevices.
            FidelityProfile copy = new FidelityProfile();
            // Base settings are copied through the public properties, using the same set as
            // BaseProfile.Clone, so parity, stop bits, data bits and the secondary storage and
            // export settings keep new-instance defaults.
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
            copy.Parameters = new List<ParameterData>();

            foreach (var item in Parameters)
            {
                ParameterData parameterData = new ParameterData(item.Description, item.DeviceType, 
                    item.DeviceID, item.FunctionPrefix, item.Function, item.LineColor, item.List,
                    item.RetrievalFrequency);
                copy.Parameters.Add(parameterData);
            }

            // This type's own fields are assigned directly. They are strings, which cannot be
            // changed in place, so the copy and the original cannot affect each other through
            // them.
            copy.productionFilePath = productionFilePath;
            copy.upgradeFilePath = upgradeFilePath;
            copy.upgradeSeedFilePath = upgradeSeedFilePath;
            copy.lastConnectedIPAddress = lastConnectedIPAddress;
            copy.upgradeBootLoaderFilePath = upgradeBootLoaderFilePath;
            copy.upgradeSeedBootLoaderFilePath = upgradeSeedBootLoaderFilePath;
            copy.recordFilePath = recordFilePath;
            copy.eepromFilePath = eepromFilePath;
            // Array.Clone gives the copy its own array holding the same elements, so replacing an
            // element or the whole array on one profile leaves the other unchanged; a null array
            // stays null.
            copy.supportedDevices = supportedDevices == null ? null : (CommsLibrary.DeviceType[])supportedDevices.Clone();
            return copy;
        }
        #endregion
    }

     /// <summary>
     /// A profile specific to the Elements or Elmers service product. Stores the last IP address information in the same way 
     /// that the BaseProfile stores the serial port information.
     /// </summary>
     [Serializable]
     public class ElementsProfile : BaseProfile
     {
         #region Variable Declaration

         /// <summary>
         /// Kept alongside the serial port settings inherited from BaseProfile. It is copied by
         /// Clone but not compared by ==.
         /// </summary>
         [Description("The last IP address to successfully connect."), Browsable(false)]
         public string LastConnectedIPAddress
         {
             get { return lastConnectedIPAddress; }
             set { lastConnectedIPAddress = value; }
         }
         string lastConnectedIPAddress;

         /// <summary>
         /// ElementsProfile repeats FidelityProfile member for member instead of sharing a common
         /// subclass. A new setting, reserved name, compared field or cloned field has to be added
         /// to both classes to keep them alike.
         /// </summary>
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
         
         /// <summary>
         /// ProductionFilePath, UpgradeFilePath and UpgradeSeedFilePath are the only paths of this
         /// type that the equality operator compares.
         /// </summary>
         [Description("The path and filename of the Production tool file.")]
         public string ProductionFilePath
         {
             get { return productionFilePath; }
             set { productionFilePath = value; }
         }
         private string productionFilePath;

        [Description("The path and filename of the last file used for recording CSV data from the 'Record' function")]
        public string RecordFilePath
        {
            get { return recordFilePath; }
            set { recordFilePath = value; }
        }
        private string recordFilePath;

         [Description("The path and filename of the EEPROM file.")]
         public string EEPROMFilePath
         {
             get { return eepromFilePath; }
             set { eepromFilePath = value; }
         }
         private string eepromFilePath;
         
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

         /// <summary>
         /// Uses the same two reserved names as FidelityProfile, so an ElementsProfile named
         /// "FidelityHPServiceProfile" can also hold priority, and the reverse is true as well.
         /// </summary>
         protected override bool ProfileHasPriorityName()
         {
             string ElementsServiceProfile = "ElementsServiceProfile";
             string FidelityHPServiceProfile = "FidelityHPServiceProfile";

             return (ProfileName == FidelityHPServiceProfile) || (ProfileName == ElementsServiceProfile);
         }

        /// <summary>
        /// Allows comparison for equality of two ElementsProfile objects
        /// </summary>
        /// <param name="lhs"></param>
        /// <param name="rhs"></param>
        /// <returns></returns>
        public static bool operator ==(ElementsProfile lhs, ElementsProfile rhs)
        {
            if (ReferenceEquals(rhs, null) || ReferenceEquals(lhs, null))
                return ReferenceEquals(lhs, rhs);

            // Compares the same subset as the FidelityProfile operator. The bootloader, seed
            // bootloader, record and EEPROM paths play no part, so profiles that differ only there
            // compare equal.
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
        public static bool operator !=(ElementsProfile lhs, ElementsProfile rhs)
        {
            return !(lhs == rhs);
        }

        /// <summary>
        /// As in FidelityProfile, this is identity-based; == gives the value comparison.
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
        public ElementsProfile Clone()
        {
            // Hides BaseProfile.Clone and also copies the IP address, boot loader paths, record
            // and EEPROM paths and SupportedDevices.
            ElementsProfile copy = new ElementsProfile();
            // Starts from a new ElementsProfile, so any member not assigned below keeps its
            // constructor default on the copy; the assignments mirror FidelityProfile.Clone.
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
            copy.Parameters = new List<ParameterData>();

            // Each entry is rebuilt through the ParameterData constructor, giving the copy
            // independent entries; a null Parameters list makes this loop throw.
            foreach (var item in Parameters)
            {
                ParameterData parameterData = new ParameterData(item.Description, item.DeviceType,
                    item.DeviceID, item.FunctionPrefix, item.Function, item.LineColor, item.List,
                    item.RetrievalFrequency);
                copy.Parameters.Add(parameterData);
            }

            copy.productionFilePath = productionFilePath;
            copy.upgradeFilePath = upgradeFilePath;
            copy.upgradeSeedFilePath = upgradeSeedFilePath;
            copy.lastConnectedIPAddress = lastConnectedIPAddress;
            copy.upgradeBootLoaderFilePath = upgradeBootLoaderFilePath;
            copy.upgradeSeedBootLoaderFilePath = upgradeSeedBootLoaderFilePath;
            copy.recordFilePath = recordFilePath;
            copy.eepromFilePath = eepromFilePath;
            // SupportedDevices gets a new array, and a null source is passed on as null rather
            // than cloned.
            copy.supportedDevices = supportedDevices == null ? null : (CommsLibrary.DeviceType[])supportedDevices.Clone();
            return copy;
        }
        #endregion
     }
}
