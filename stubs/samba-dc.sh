#!/bin/bash
# Stand-in for the domain's controller: starts afresh, in place of the last, a Samba AD controller for corp.example
# on loopback, and makes tombstones by deleting what it creates. The administrator's password is $LOGON_PASSWORD.
set -e
dir=/tmp/adrestore-dc
[ -f $dir/samba.pid ] && kill $(cat $dir/samba.pid) 2>/dev/null && sleep 2
rm -rf $dir
grep -q dc1.corp.example /etc/hosts || echo "127.0.0.1 dc1.corp.example corp.example" >> /etc/hosts
samba-tool domain provision --realm=CORP.EXAMPLE --domain=CORP --host-name=dc1 --server-role=dc \
    --dns-backend=NONE --adminpass="$LOGON_PASSWORD" --targetdir=$dir --option="interfaces=lo" \
    --option="bind interfaces only=yes" --option="pid directory=$dir" > /dev/null 2>&1
sed -i "/\[global\]/a ldap server require strong auth = no" $dir/etc/smb.conf
samba -s $dir/etc/smb.conf
tool() { samba-tool "$@" -H ldap://127.0.0.1 -U Administrator --password="$LOGON_PASSWORD" > /dev/null 2>&1; }
until tool ou create OU=Sales; do sleep 1; done
tool user create jsmith "$LOGON_PASSWORD" --userou=OU=Sales
tool group add Managers --groupou=OU=Sales
tool ou create 'OU=Temp\, (EU)*\\x'
tool user delete jsmith
tool group delete Managers
tool ou delete 'OU=Temp\, (EU)*\\x'
