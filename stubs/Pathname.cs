// Stand-in for ADSI's Pathname COM object, compiled into Telletra.AD.Helpers off Windows.
using System.Text.RegularExpressions;

namespace Telletra.AD.Helpers
{
    public class Pathname : IAdsPathname
    {
        private string _path;

        public void Set(string bstrADsPath, int lnSetType)
        {
            if (lnSetType == (int)AdsPathType.ADS_SETTYPE_DN)
                _path = Regex.Match(_path, "^LDAP://[^/]*").Value + "/" + bstrADsPath;
            else
                _path = bstrADsPath;
        }

        /// <summary>
        /// Ignores the format type and returns the path as stored, whereas ADSI formats the path
        /// according to that type.
        /// </summary>
        public string Retrieve(int lnFormatType)
        {
            return _path;
        }
    }
}
