/*
 * Shared compile-time constants: limits on curves and points per curve, the allowed laser GDD
 * range, a GDD text prefix and a per-user registry path.
 */
namespace ChameleonDiscoveryGUI
{
  public class Globals
  {
    public const int MAXIMUM_CURVES = 32;
    public const int POINTS_PER_CURVE = 12;
    /// <summary>
    /// The GDD bounds are inclusive values spanning 0 through 65535.
    /// </summary>
    public const int MINIMUM_LASER_GDD = 0;
    public const int MAXIMUM_LASER_GDD = 65535;
    public const string GDDPREFIX = "GDD";
    public const string REGKEY = @"HKEY_CURRENT_USER\Software\Coherent\DiscoveryGui";
  }
}
