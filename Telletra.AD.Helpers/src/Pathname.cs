/*
 * ADSI's Pathname COM class, imported by class ID so that new creates it.
 */
using System.Runtime.InteropServices;

namespace Telletra.AD.Helpers
{
    [ComImport, Guid("080D0D78-F421-11D0-A36E-00C04FB950DC")]
    public class Pathname
    {
    }
}
