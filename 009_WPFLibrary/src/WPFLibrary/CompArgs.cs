/*
 * Shared enums naming data value kinds and inside or outside adorner placement.
 */
namespace WPFLibrary
{
    public enum DataTypes{noType, integerType, stringType, floatType};
    public enum AdornerPlacement{Inside, Outside};
}
