/*
 * Declares ADSI's path-name COM interface, called late-bound through IDispatch, and the set and
 * format type codes passed to its Set and Retrieve.
 */
using System.Runtime.InteropServices;

namespace Telletra.AD.Helpers
{
    [ComImport, Guid("D592AED4-F420-11D0-A36E-00C04FB950DC"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAdsPathname
    {
        void Set(string bstrADsPath, int lnSetType);
        string Retrieve(int lnFormatType);
    }

    public enum AdsPathType
    {
        ADS_SETTYPE_FULL = 1,
        ADS_SETTYPE_DN = 4,
        ADS_FORMAT_X500 = 5
    }
}
