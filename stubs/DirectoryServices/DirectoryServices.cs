// Stand-in for System.DirectoryServices(.ActiveDirectory, .Protocols) off Windows: the members that the project calls,
// over Mono's Novell.Directory.Ldap. The current logon is the account that LOGON_USER and LOGON_PASSWORD name.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using N = Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes { FastBind = 32 }

    public enum SearchScope { Base, OneLevel, Subtree }

    internal static class Ldap
    {
        public static readonly N.LdapControl ShowDeleted = new N.LdapControl("1.2.840.113556.1.4.417", true, null);
        public static readonly N.LdapControl DomainScope = new N.LdapControl("1.2.840.113556.1.4.1339", false, null);

        public static N.LdapConnection Open(string server, NetworkCredential credential)
        {
            N.LdapConnection connection = new N.LdapConnection();
            connection.Connect(server, 389);
            if (string.IsNullOrEmpty(credential.UserName))
                connection.Bind(3, Environment.GetEnvironmentVariable("LOGON_USER"), Environment.GetEnvironmentVariable("LOGON_PASSWORD"));
            else
                connection.Bind(3, credential.UserName + "@" + credential.Domain, credential.Password);
            return connection;
        }

        public static SearchResultCollection Search(string path, string filter, string[] attributes, SearchScope scope, bool tombstone = false)
        {
            Match match = Regex.Match(path, "^LDAP://([^/]*)/?(?:RootDSE)?(.*)$");
            N.LdapSearchConstraints constraints = new N.LdapSearchConstraints();
            // Without continuation references, which ADSI does not chase by default.
            constraints.setControls(tombstone ? new[] { DomainScope, ShowDeleted } : new[] { DomainScope });
            N.LdapConnection connection = Open(match.Groups[1].Value, new NetworkCredential());
            // ADSI takes "(!name=x)" as "(!(name=x))"; Novell's parser does not.
            N.LdapSearchResults found = connection.Search(match.Groups[2].Value, (int)scope, Regex.Replace(filter, @"\(!([^()]*)\)", "(!($1))"), attributes, false, constraints);
            SearchResultCollection results = new SearchResultCollection();
            while (found.hasMore())
            {
                N.LdapEntry entry = found.next();
                SearchResult result = new SearchResult { Path = "LDAP://" + match.Groups[1].Value + "/" + entry.DN };
                foreach (N.LdapAttribute attribute in entry.getAttributeSet())
                {
                    result.Properties.Add(attribute.Name, new ResultPropertyValueCollection());
                    result.Properties[attribute.Name].AddRange(attribute.Name == "objectSid"
                        ? attribute.ByteValueArray.Select(value => (object)(byte[])(Array)value) : attribute.StringValueArray);
                }
                results.Add(result);
            }
            connection.Disconnect();
            return results;
        }
    }

    public class DirectoryEntry
    {
        public string Path;
        public AuthenticationTypes AuthenticationType;

        public DirectoryEntry(string path) => Path = path;

        public string Name => Regex.Match(Path, @"^LDAP://[^/]*/((\\.|[^,])*)").Groups[1].Value;

        /// <summary>
        /// Runs a new base search on every access, whereas the real DirectoryEntry loads its
        /// property cache once and reuses it.
        /// </summary>
        public ResultPropertyCollection Properties => Ldap.Search(Path, "(objectClass=*)", null, SearchScope.Base)[0].Properties;
    }

    public class DirectorySearcher
    {
        public DirectoryEntry SearchRoot;
        public string Filter;
        public bool Tombstone;
        /// <summary>
        /// Never read here, so searches are not paged as they are in the real DirectorySearcher.
        /// </summary>
        public int PageSize;
        private string[] _propertiesToLoad;
        private SearchScope _scope = SearchScope.Subtree;

        public DirectorySearcher()
        {
        }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            SearchRoot = searchRoot;
            Filter = filter;
            _propertiesToLoad = propertiesToLoad;
            _scope = scope;
        }

        public SearchResult FindOne() => FindAll().FirstOrDefault();

        public SearchResultCollection FindAll() => Ldap.Search(SearchRoot.Path, Filter, _propertiesToLoad, _scope, Tombstone);
    }

    public class SearchResultCollection : List<SearchResult>
    {
    }

    public class SearchResult
    {
        public string Path;
        public ResultPropertyCollection Properties = new ResultPropertyCollection();

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(Path);
    }

    public class ResultPropertyCollection : Dictionary<string, ResultPropertyValueCollection>
    {
        public ResultPropertyCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public new ResultPropertyValueCollection this[string name] => ContainsKey(name) ? base[name] : new ResultPropertyValueCollection();

        public KeyCollection PropertyNames => Keys;
    }

    public class ResultPropertyValueCollection : List<object>
    {
        /// <summary>
        /// Throws on an empty collection and gives only the first of several values, whereas the
        /// real PropertyValueCollection.Value gives null or an object array in those cases.
        /// </summary>
        public object Value => this[0];
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain }

    public class DirectoryContext
    {
        internal string Name;

        public DirectoryContext(DirectoryContextType contextType, string name) => Name = name;
    }

    public class Domain
    {
        public string Name;

        public Forest Forest => new Forest { Server = Name };

        public IEnumerable<DomainController> DomainControllers => Ldap.Search(GetDirectoryEntry().Path, "(primaryGroupID=516)", new[] { "dNSHostName" },
            SearchScope.Subtree).Select(result => new DomainController { Name = result.Properties["dNSHostName"][0].ToString() });

        public static Domain GetDomain(DirectoryContext context)
        {
            // Any non-empty name is accepted and lowercased without contacting a server, whereas
            // the real GetDomain throws ActiveDirectoryObjectNotFoundException for a domain it
            // cannot reach.
            string name = context.Name == Environment.UserDomainName ? Environment.GetEnvironmentVariable("USERDNSDOMAIN") : context.Name;
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The specified domain either does not exist or could not be contacted.");
            return new Domain { Name = name.ToLower() };
        }

        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry("LDAP://" + Name + "/DC=" + Name.Replace(".", ",DC="));

        public override string ToString() => Name;
    }

    public class Forest
    {
        internal string Server;

        public IEnumerable<Domain> Domains => Ldap.Search("LDAP://" + Server + "/CN=Partitions," + new DirectoryEntry("LDAP://" + Server + "/RootDSE")
            .Properties["configurationNamingContext"].Value, "(nETBIOSName=*)", new[] { "dnsRoot" }, SearchScope.OneLevel)
            .Select(result => new Domain { Name = result.Properties["dnsRoot"][0].ToString() });
    }

    public class DomainController
    {
        public string Name;
    }
}

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Negotiate }

    public enum ResultCode { Success }

    public enum DirectoryAttributeOperation { Add, Delete, Replace }

    public class LdapDirectoryIdentifier
    {
        internal string Server;

        public LdapDirectoryIdentifier(string server) => Server = server;
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion;
    }

    public class LdapConnection : IDisposable
    {
        public LdapSessionOptions SessionOptions = new LdapSessionOptions();
        private N.LdapConnection _connection;
        private string _server;
        private NetworkCredential _credential;

        /// <summary>
        /// The auth type and the ProtocolVersion option are ignored: Bind always makes a simple
        /// version 3 bind, whereas Negotiate in the real class uses Windows authentication.
        /// </summary>
        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            _server = identifier.Server;
            _credential = credential;
        }

        public void Bind() => _connection = Ldap.Open(_server, _credential);

        public ModifyResponse SendRequest(ModifyRequest request)
        {
            N.LdapConstraints constraints = new N.LdapConstraints();
            constraints.setControls(request.Controls.Select(control => control.Control).ToArray());
            try
            {
                _connection.Modify(request.DistinguishedName, request.Modifications.Select(change =>
                    new N.LdapModification((int)change.Operation, new N.LdapAttribute(change.Name, change.ToArray()))).ToArray(), constraints);
                return new ModifyResponse { ResultCode = ResultCode.Success };
            }
            catch (N.LdapException ex)
            {
                // Failures come back as a response carrying the LDAP result code and message,
                // whereas the real SendRequest throws DirectoryOperationException.
                return new ModifyResponse { ResultCode = (ResultCode)ex.ResultCode, ErrorMessage = ex.LdapErrorMessage };
            }
        }

        public void Dispose() => _connection?.Disconnect();
    }

    public class DirectoryAttributeModification : List<string>
    {
        public string Name;
        public DirectoryAttributeOperation Operation;
    }

    public class DirectoryControl
    {
        internal N.LdapControl Control;
    }

    public class ShowDeletedControl : DirectoryControl
    {
        public ShowDeletedControl() => Control = Ldap.ShowDeleted;
    }

    public class ModifyRequest
    {
        public List<DirectoryControl> Controls = new List<DirectoryControl>();
        internal string DistinguishedName;
        internal DirectoryAttributeModification[] Modifications;

        public ModifyRequest(string distinguishedName, params DirectoryAttributeModification[] modifications)
        {
            DistinguishedName = distinguishedName;
            Modifications = modifications;
        }
    }

    public class ModifyResponse
    {
        public ResultCode ResultCode;
        public string ErrorMessage;
    }
}
