/*
 * Byte codes for the three baseline modes: dark window, first samples, or a user-supplied value.
 */
namespace Thorlabs.BP2
{
    public class TLBP2BaseLineModes
    {
        public const byte Bp2BaselineModeDarkWindow = 0x00;
        public const byte Bp2BaselineModeFirstSamples = 0x01;
        public const byte Bp2BaselineModeUserValue = 0x02;
    }
}
