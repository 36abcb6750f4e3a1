/*
 * Queries Active Directory for the domains in the current user's forest and for the controllers of
 * a named domain, rewrites a DirectoryEntry path to point at a new distinguished name, and turns a
 * binary SID into its string form. GetDomains reports failure through LastError and still returns
 * whatever it collected. GetDomainControllersForDomain signals empty input or any error by
 * returning null. The two static helpers let exceptions reach the caller.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Telletra.AD.Helpers
{
    public class ADHelper
    {
        /// <summary>
        /// Only GetDomains sets this and nothing clears it, so it can still hold an old message
        /// after a later call succeeds.
        /// </summary>
        private string _lastError;
        public string LastError
        {
            get { return _lastError; }
        }

        public BindingList<ADDomain> GetDomains()
        {
            // Get user domain name 
            string userDomainName = Environment.UserDomainName;            
            BindingList<ADDomain> bDomains = new BindingList<ADDomain>();
            DirectoryContext dirctxName = new DirectoryContext(DirectoryContextType.Domain, userDomainName);
            try
            {
                Domain retDomain = Domain.GetDomain(dirctxName);
                foreach (Domain cDomain in retDomain.Forest.Domains)
                {
                    ADDomain newDomain = new ADDomain();
                    newDomain.DistinguishedName = cDomain.GetDirectoryEntry().Path;
                    newDomain.DnsName = cDomain.ToString();
                    // The names are lowercased before comparing, so the match ignores case and
                    // exactly one forest domain should be flagged as the user's own.
                    if (retDomain.Name.ToLower() == cDomain.Name.ToLower())
                        newDomain.IsUserDomain = true;
                    else
                        newDomain.IsUserDomain = false;
                    newDomain.DirectoryEntry = cDomain.GetDirectoryEntry();
                    bDomains.Add(newDomain);
                }
            }
            catch(Exception ex)
            {
                _lastError = "Failed to enumerate available domains. The error was: " + ex.Message;                
            }
            // If an exception occurs, the list holds only the domains added before it, possibly
            // none.
            return bDomains;
        }

        public BindingList<string> GetDomainControllersForDomain(string dnsdomain)
        {
            BindingList<string> bControllers = new BindingList<string>();
            // Null or empty input returns null rather than an empty list, so callers must check
            // for null.
            if (String.IsNullOrEmpty(dnsdomain))
                return null;
            // Create a DirectoryContext object to retrieve the domain to the local forest.
            DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, dnsdomain);

            Domain d;
            try
            {
                d = Domain.GetDomain(context);
                foreach (DomainController dc in d.DomainControllers)
                {
                    bControllers.Add(dc.Name);                    
                }
                return bControllers;
            } catch
            {
                // Any failure, such as an unreachable domain, is reported only as null, and
                // LastError stays unchanged.
                return null;
            }
        }

        public static void SetNewAdsPath(DirectoryEntry entry, string dn)
        {
              // The full path is loaded first and then only its DN part is replaced, so the
              // provider and server prefix of the original path are kept in the X.500 result.
              IAdsPathname pathName = (IAdsPathname)new Pathname();
              pathName.Set(entry.Path, (int)AdsPathType.ADS_SETTYPE_FULL);
              pathName.Set(dn, (int)AdsPathType.ADS_SETTYPE_DN);
              entry.Path = pathName.Retrieve((int)AdsPathType.ADS_FORMAT_X500);
        }

        [DllImport("advapi32", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool ConvertSidToStringSid(
             [MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);

        public static string ConvertByteToStringSid(byte[] sid)
        {
            IntPtr ptrSid;

            // Because SetLastError is true, the parameterless Win32Exception picks up the error
            // code from this call.
            if (!ConvertSidToStringSid(sid, out ptrSid))
                throw new Win32Exception();
            else
            {
                try
                {
                    return Marshal.PtrToStringAuto(ptrSid);
                }
                finally
                {
                    // The finally block frees the native string buffer even if reading it into a
                    // managed string throws.
                    Marshal.FreeHGlobal(ptrSid);
                }
            }
        }
    }

    /// <summary>
    /// This is a value type, so changing fields on an item read from a BindingList changes only a
    /// copy. The DirectoryEntry reference inside it is still shared.
    /// </summary>
    public struct ADDomain
    {
        public String DnsName;
        public String DistinguishedName;
        public Boolean IsUserDomain;
        public DirectoryEntry DirectoryEntry;
    }
}
