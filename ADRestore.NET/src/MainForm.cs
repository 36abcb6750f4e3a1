/*
 * Shows a window for browsing deleted directory objects on a chosen domain controller and
 * restoring one. The constructor fills the domain list from ADHelper. Picking a domain loads its
 * controllers, and Enumerate binds the grid to the tombstones of the selected controller.
 * Selecting a row lists that entry's attribute values, and Restore reanimates the selected row.
 * After the domain load, Enumerate and Restore, the status label shows the LastError text of the
 * helper or tombstone used.
 */
using System;
using System.DirectoryServices;
using System.Windows.Forms;
using Telletra.AD.Helpers;


namespace ADRestore.NET
{
    public class MainForm : Form
    {
        private ADHelper _adHelper = new ADHelper();
        private ComboBox _domainBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private ComboBox _controllerBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private DataGridView _tombstoneGrid = new DataGridView { Dock = DockStyle.Fill };
        private ListBox _attributeList = new ListBox { Dock = DockStyle.Right, Width = 350 };
        private TextBox _userBox = new TextBox();
        private TextBox _passwordBox = new TextBox { UseSystemPasswordChar = true };
        private TextBox _domainNameBox = new TextBox();
        private Label _statusLabel = new Label { Dock = DockStyle.Bottom };

        public MainForm()
        {
            Text = "ADRestore.NET";
            Width = 900;
            Button enumerateButton = new Button { Text = "Enumerate" };
            Button restoreButton = new Button { Text = "Restore" };
            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 30 };
            toolbar.Controls.AddRange( new Control[] { _domainBox, _controllerBox, enumerateButton, new Label { Text = "User, password, domain:", AutoSize = true }, _userBox, _passwordBox, _domainNameBox, restoreButton } );
            // The grid is added first so it sits at the front of the z-order and is docked last,
            // filling the space that the toolbar, attribute list and status label leave.
            Controls.AddRange( new Control[] { _tombstoneGrid, _attributeList, toolbar, _statusLabel } );
            // Wired before the domains are added, so selecting the user's domain in the loop below
            // already fills the controller list.
            _domainBox.SelectedIndexChanged += OnDomainChanged;
            enumerateButton.Click += OnEnumerate;
            _tombstoneGrid.SelectionChanged += OnTombstoneSelected;
            restoreButton.Click += OnRestore;

            foreach ( ADDomain domain in _adHelper.GetDomains() )
            {
                _domainBox.Items.Add( domain.DnsName );
                if ( domain.IsUserDomain )
                    _domainBox.SelectedIndex = _domainBox.Items.Count - 1;
            }
            _statusLabel.Text = _adHelper.LastError;
        }

        private void OnDomainChanged( object sender, EventArgs e )
        {
            _controllerBox.DataSource = _adHelper.GetDomainControllersForDomain( _domainBox.Text );
        }

        private void OnEnumerate( object sender, EventArgs e )
        {
            TombstoneHelper tombstoneHelper = new TombstoneHelper( new DirectoryEntry( "LDAP://" + _controllerBox.Text ) );
            _tombstoneGrid.DataSource = tombstoneHelper.Tombstones;
            _statusLabel.Text = tombstoneHelper.LastError;
        }

        private void OnTombstoneSelected( object sender, EventArgs e )
        {
            _attributeList.Items.Clear();
            // CurrentRow is null when the grid is empty. The list is cleared before returning, so
            // no earlier row's attributes remain.
            SearchResult searchResult = ( _tombstoneGrid.CurrentRow?.DataBoundItem as Tombstone )?.SearchResult;
            if ( searchResult == null )
                return;
            ResultPropertyCollection properties = searchResult.Properties;
            foreach ( string name in properties.PropertyNames )
            {
                foreach ( object value in properties[name] )
                    _attributeList.Items.Add( name + ": " + ( value is byte[] ? ADHelper.ConvertByteToStringSid( (byte[])value ) : value ) );
            }
        }

        private void OnRestore( object sender, EventArgs e )
        {
            try
            {
                // With no current row this throws, and the catch below puts the message in the
                // status label.
                Tombstone tombstone = (Tombstone)_tombstoneGrid.CurrentRow.DataBoundItem;
                // An empty user name restores as the current logon; otherwise the three boxes
                // supply the user, password and domain.
                if ( _userBox.Text.Length == 0 )
                    tombstone.Reanimate( _controllerBox.Text );
                else
                    tombstone.Reanimate( _controllerBox.Text, _userBox.Text, _passwordBox.Text, _domainNameBox.Text );
                _statusLabel.Text = tombstone.LastError;
            }
            catch ( Exception ex )
            {
                _statusLabel.Text = ex.Message;
            }
        }
    }
}
