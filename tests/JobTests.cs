/*
 * Runs ADHelper, TombstoneHelper and Tombstone against a live domain controller and checks domain
 * and controller lookup, tombstone listing and reanimation. Find lists every tombstone from the
 * server root. It returns the first one whose name starts with the given name plus the escaped
 * line feed and DEL: that deleted names carry. The restore tests change the directory: a restored
 * object no longer appears among the tombstones, so each test expects its object to still be
 * deleted when it starts.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using Telletra.AD.Helpers;
using Xunit;

namespace ADRestore.NET.Tests
{
    // Runs against the controller of stubs/samba-dc.sh, with the settings of the README's test command.
    public class JobTests
    {
        private const string Server = "dc1.corp.example";

        private static Tombstone Find( string name )
        {
            return new TombstoneHelper( new DirectoryEntry( "LDAP://" + Server ) ).Tombstones.FirstOrDefault( t => t.Name.StartsWith( name + "\\0ADEL:" ) );
        }

        [Fact]
        public void GetDomainsMarksTheUsersDomainOrReportsTheError()
        {
            ADDomain domain = Assert.Single( new ADHelper().GetDomains() );
            Assert.Equal( "corp.example", domain.DnsName );
            Assert.True( domain.IsUserDomain );
            string dnsDomain = Environment.GetEnvironmentVariable( "USERDNSDOMAIN" );
            // With USERDNSDOMAIN cleared, GetDomains is expected to return nothing and set
            // LastError. The variable is put back before the LastError assertion so that a failure
            // cannot leave it cleared for later tests.
            Environment.SetEnvironmentVariable( "USERDNSDOMAIN", null );
            ADHelper helper = new ADHelper();
            Assert.Empty( helper.GetDomains() );
            Environment.SetEnvironmentVariable( "USERDNSDOMAIN", dnsDomain );
            Assert.StartsWith( "Failed to enumerate available domains. The error was: ", helper.LastError );
        }

        [Fact]
        public void GetDomainControllersForDomain()
        {
            ADHelper helper = new ADHelper();
            Assert.Equal( new[] { Server }, helper.GetDomainControllersForDomain( "corp.example" ) );
            // Both an empty and an unknown domain name are expected to give null rather than an
            // empty list.
            Assert.Null( helper.GetDomainControllersForDomain( "" ) );
            Assert.Null( helper.GetDomainControllersForDomain( "unknown.example" ) );
        }

        [Fact]
        public void TombstonesAreListedWithTheirAttributesAndSid()
        {
            Tombstone group = Find( "Managers" );
            Assert.Equal( new[] { "group", "Managers", "OU=Sales,DC=corp,DC=example" }, new[] { group.ObjectClass, group.SAMAccountName, group.LastKnownParent } );
            // A domain SID: S-1-5-21 followed by four numbers, which are the three domain
            // sub-authorities and the relative ID.
            Assert.Matches( @"^S-1-5-21(-\d+){4}$", ADHelper.ConvertByteToStringSid( (byte[])group.SearchResult.Properties["objectSid"][0] ) );
        }

        [Fact]
        public void ReanimateAsTheCurrentLogonRestoresOnce()
        {
            Tombstone user = Find( "jsmith" );
            Assert.True( user.Reanimate( Server ), user.LastError );
            Assert.Equal( "Successfully restored object: cn=jsmith,OU=Sales,DC=corp,DC=example", user.LastError );
            // Once restored, the object is no longer among the tombstones, so a second reanimation
            // fails with the server's error text.
            Assert.Null( Find( "jsmith" ) );
            Assert.False( user.Reanimate( Server ) );
            Assert.StartsWith( "00002020: operations error", user.LastError );
        }

        [Fact]
        public void ReanimateWithCredentialsRestoresAnOrganizationalUnit()
        {
            // The name holds an escaped comma, parentheses, an asterisk and an escaped backslash,
            // which checks that these survive lookup and restore.
            Tombstone unit = Find( @"Temp\, (EU)*\\x" );
            Assert.True( unit.Reanimate( Server, "Administrator", Environment.GetEnvironmentVariable( "LOGON_PASSWORD" ), "corp.example" ), unit.LastError );
            Assert.Equal( @"Successfully restored object: ou=Temp\, (EU)*\\x,DC=corp,DC=example", unit.LastError );
        }

        [Fact]
        public void ReanimateFailsForAnUnknownNameAndAWrongPassword()
        {
            // Built directly from the Deleted Objects container, with a name that no tombstone
            // has.
            Tombstone unknown = new Tombstone( new TombstoneHelper( new DirectoryEntry( "LDAP://" + Server ) ).DeletedObjectsContainer, "nosuch" );
            Assert.False( unknown.Reanimate( Server ) );
            Assert.Equal( "Error: Failed to locate the tombstone", unknown.LastError );
            Tombstone group = Find( "Managers" );
            Assert.False( group.Reanimate( Server, "Administrator", "wrong", "corp.example" ) );
            Assert.Equal( "Invalid Credentials", group.LastError );
        }
    }
}
