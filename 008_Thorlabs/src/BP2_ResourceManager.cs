/*
 * Asks a new VISA resource manager for matching resource strings, either from a caller's
 * expression or from a fixed USB filter on manufacturer and model codes.
 */
using Ivi.Visa.Interop;

namespace Thorlabs
{
    public class BP2_ResourceManager
	{
		static public string[] FindRsc( string expression ) {
			IResourceManager3 rm = ( IResourceManager3 ) new ResourceManager();
			return rm.FindRsrc ( expression );
		}
        
		static public string[] FindRscBP2()
		{
		    IResourceManager3 rm = ( IResourceManager3 ) new ResourceManager();
		    return rm.FindRsrc ( "USB?*?{VI_ATTR_MANF_ID==0x1313 && VI_ATTR_MODEL_CODE==0x8019}");
		}
	}
}
