/*
 * Enum naming the two profile storage formats, CSV and HDF5.
 */
namespace WPFLibrary.Profiles
{
    public enum StorageFormats { CSV, HDF5 };
}
