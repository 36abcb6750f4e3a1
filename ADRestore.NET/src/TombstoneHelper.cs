/*
 * Finds the deleted-objects container for the naming context of a given DirectoryEntry and fills a
 * bindable list with one Tombstone for each deleted user, computer, group, organizational unit or
 * container in it. All the work happens in the constructor, which retargets and keeps the caller's
 * own entry and then enumerates. Any exception stops the work and goes into LastError, leaving the
 * list as far as it got.
 */
using System;
using System.ComponentModel;
using System.DirectoryServices;
using Telletra.AD.Helpers;


namespace ADRestore.NET
{
    public class TombstoneHelper
    {
        private const string WK_DELETED_CONTAINER = "18E2EA80684F11D2B9AA00C04F79F805";

        private string _lastError = string.Empty;
        private DirectoryEntry _delObjContainerDE;
        private BindingList<Tombstone> _tombstoneList = new BindingList<Tombstone>();

        #region Public Properties
        public string LastError
        {
            get { return _lastError; }
        }

        public BindingList<Tombstone> Tombstones
        {
            get { return _tombstoneList; }
        }

        public DirectoryEntry DeletedObjectsContainer
        {
            get { return _delObjContainerDE; }
        } 
        #endregion

        public TombstoneHelper( DirectoryEntry de )
        {
            try
            {
                ADHelper.SetNewAdsPath( de, "RootDSE" );
                // The entry is first pointed at RootDSE so that defaultNamingContext can be read;
                // the WKGUID path built from it then replaces that target on the same object.
                string defaultNamingContext = de.Properties["defaultNamingContext"].Value.ToString();
                string wellKnownPath = string.Format( "<WKGUID={0},{1}>", WK_DELETED_CONTAINER, defaultNamingContext );
                de.AuthenticationType = AuthenticationTypes.FastBind;
                ADHelper.SetNewAdsPath( de, wellKnownPath );
                _delObjContainerDE = de;
                EnumerateTombstones();
            }
            catch ( Exception ex )
            {
                _lastError = ex.Message;
            }
        }

        private void EnumerateTombstones()
        {
            try
            {
                DirectorySearcher ds = new DirectorySearcher();
                ds.SearchRoot = _delObjContainerDE;
                ds.Tombstone = true;
                // The name clause keeps the container itself out of the results.
                ds.Filter = "(&(|(objectclass=user)(objectclass=computer)(objectclass=group)(objectclass=organizationalunit)(objectclass=container))(!name=Deleted Objects))";
                // A page size makes the searcher page through the results, so it is not stopped at
                // a single server-side result limit.
                ds.PageSize = 1000;
                SearchResultCollection src = ds.FindAll();
                foreach ( SearchResult sr in src )
                {
                    // Drops the RDN type and the first '=', e.g. "OU=Sales" gives "Sales". Each
                    // Tombstone then runs its own search by that name.
                    string tombstoneName = sr.GetDirectoryEntry().Name.Split( new[] { '=' }, 2 )[1];
                    Tombstone tombstone = new Tombstone( _delObjContainerDE, tombstoneName );
                    _tombstoneList.Add( tombstone );
                }
            }
            catch ( Exception ex )
            {
                _lastError = ex.Message;
            }
        }
    }
}
