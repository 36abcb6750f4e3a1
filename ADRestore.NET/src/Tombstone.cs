/*
 * Looks up one deleted Active Directory object by name and restores it over LDAP. The constructor
 * runs a tombstone search under the given container, keeps the SearchResult and caches the
 * object's parent, class and account name. Reanimate later reads that cached result, builds a new
 * DN from the object's cn or ou plus lastKnownParent, and sends one modify request. No exception
 * escapes; errors and the success message both end up in LastError, and Reanimate's return value
 * says which.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Text.RegularExpressions;


namespace ADRestore.NET
{
    public class Tombstone
    {
        private SearchResult _sr;

        private string _sAMAccountName;
        private string _lastKnownParent;
        private string _objectClass;
        private string _lastError;
        private string _name;


        #region Public Properties
        public string SAMAccountName
        {
            get { return _sAMAccountName; }
        }

        public string LastKnownParent
        {
            get { return _lastKnownParent; }
        }

        public string ObjectClass
        {
            get { return _objectClass; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string LastError
        {
            get { return _lastError; }
        }

        public SearchResult SearchResult
        {
            get { return _sr; }
        } 
        #endregion

        public Tombstone( DirectoryEntry deletedObjectsContainer, string name )
        {
            _name = name;
            try
            {
                string [] attributesToLoad = new string[] { "cn", "ou", "objectClass", "objectSid", "lastKnownParent", "distinguishedName", "sAMAccountName", "whenCreated", "whenChanged", "uSNCreated", "uSNChanged" };
                // The regex turns a backslash before a non-hex character, or any '*', '(' or ')',
                // into a backslash plus the two-digit hex code of the last character matched, e.g.
                // "a*b" becomes "a\2ab" and "x\,y" becomes "x\2cy". The trailing "*" makes this a
                // prefix match on name.
                DirectorySearcher ds = new DirectorySearcher( deletedObjectsContainer, "(&(isDeleted=TRUE)(name="+ Regex.Replace( name, @"\\([^0-9A-Fa-f])|[*()]", m => string.Format( "\\{0:x2}", (int)m.Value[m.Value.Length - 1] ) ) + "*))", attributesToLoad, System.DirectoryServices.SearchScope.OneLevel );
                ds.Tombstone = true;
                // FindOne returns null when nothing matches; the next line then throws, the catch
                // records the message, and _sr stays null so RestoreTombstone reports the missing
                // tombstone.
                _sr = ds.FindOne();

                _lastKnownParent = _sr.Properties["lastknownparent"][0].ToString();
                _objectClass = GetObjectClass( _sr.Properties["objectclass"] );
                // Kept last because a result without a sAMAccountName value (as for organizational
                // units) throws here after the parent and class are already set, leaving _sr
                // usable for reanimation.
                _sAMAccountName = _sr.Properties["samaccountname"][0].ToString();
            }
            catch ( Exception ex )
            {
                _lastError = ex.Message;
            }
        }

        public bool Reanimate( string servername )
        {
            // Binds as the current process's network identity rather than with explicit
            // credentials.
            return RestoreTombstone( servername, CredentialCache.DefaultNetworkCredentials );
        }

        public bool Reanimate( string servername, string username, string password, string domain )
        {
            NetworkCredential creds = new NetworkCredential( username, password, domain );
            return RestoreTombstone( servername, creds );
        }

        private bool RestoreTombstone( string servername, NetworkCredential netcreds )
        {
            if ( _sr == null )
            {
                _lastError = "Error: Failed to locate the tombstone";
                return false;
            }

            using ( LdapConnection myconnection = new LdapConnection( new LdapDirectoryIdentifier(servername), netcreds, AuthType.Negotiate ) )
            {
                myconnection.SessionOptions.ProtocolVersion = 3;
                DirectoryAttributeModification removeIsDeleted = new DirectoryAttributeModification();
                removeIsDeleted.Name = "isDeleted";
                removeIsDeleted.Operation = DirectoryAttributeOperation.Delete;
                string RDN;
                // GetObjectClass returns "organizationalUnit", which lower-cases to match here;
                // every other class, including an empty result, is named by its cn.
                switch ( _objectClass.ToLower() )
                {
                    case "organizationalunit":
                        // Keeps only the text before the first newline, then prefixes each of , \
                        // # + < > ; " = with a backslash, e.g. "Smith, John\nDEL:..." gives
                        // "ou=Smith\, John".
                        RDN = string.Format( "ou={0}", Regex.Replace( _sr.Properties["ou"][0].ToString().Split( '\n' )[0], @"[,\\#+<>;""=]", @"\$0" ) );
                        break;

                    default:
                        RDN = string.Format( "cn={0}", Regex.Replace( _sr.Properties["cn"][0].ToString().Split( '\n' )[0], @"[,\\#+<>;""=]", @"\$0" ) );
                        break;
                }
                // e.g. "cn=Smith\, John" plus a lastKnownParent of "OU=Staff,DC=corp,DC=local"
                // gives "cn=Smith\, John,OU=Staff,DC=corp,DC=local".
                string recoveryDN = string.Format( "{0},{1}", RDN, _sr.Properties["lastKnownParent"][0] );
                DirectoryAttributeModification change = new DirectoryAttributeModification();
                change.Name = "distinguishedName";
                change.Operation = DirectoryAttributeOperation.Replace;
                change.Add( recoveryDN );

                // Both changes travel in one request, so the isDeleted removal and the move to
                // recoveryDN are applied together.
                DirectoryAttributeModification[] modifications = new DirectoryAttributeModification[2];
                modifications[0] = removeIsDeleted;
                modifications[1] = change;

                ModifyRequest request = new ModifyRequest( _sr.Properties["distinguishedName"][0].ToString(), modifications );
                // Without this control the server would not resolve the deleted object's current
                // DN as the request target.
                request.Controls.Add( new ShowDeletedControl() );

                try
                {
                    myconnection.Bind();
                    ModifyResponse response = (ModifyResponse)myconnection.SendRequest( request );
                    // A failed request can also surface as an exception from SendRequest, which
                    // the catch below turns into the same false result.
                    if ( response.ResultCode != ResultCode.Success )
                    {
                        _lastError = response.ErrorMessage;
                        return false;
                    }
                }
                catch ( Exception err )
                {
                    _lastError = err.Message;
                    return false;
                }
                _lastError = string.Format( "Successfully restored object: {0}", recoveryDN );
                return true;
            }
        }

        /// <summary>
        /// "computer" wins over "user" in any order, since "user" never overwrites it. Among group,
        /// organizationalUnit and container, the last one listed wins. The result is empty if no
        /// value matches.
        /// </summary>
        private string GetObjectClass( ResultPropertyValueCollection objClasses )
        {
            string objClass = string.Empty;
            foreach ( string objC in objClasses )
            {
                switch ( objC.ToLower() )
                {
                    case "user":
                        if ( objClass != "computer" )
                        {
                            objClass = "user";
                        }
                        continue;

                    case "computer":
                        objClass = "computer";
                        continue;

                    case "group":
                        objClass = "group";
                        continue;

                    case "organizationalunit":
                        objClass = "organizationalUnit";
                        continue;

                    case "container":
                        objClass = "container";
                        continue;
                }
            }

            return objClass;
        }
    }
}
