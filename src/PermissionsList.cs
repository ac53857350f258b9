/*
 * Specializes the access list for a discretionary ACL, turning grant, set and deny requests into
 * SetEntriesInAclA modes through SetEntry.
 */
namespace bralavo {
	public partial class PermissionsList : AccessList 
    {
		internal unsafe PermissionsList(Win32 ._ACL* pAcl ) : base(pAcl,true) {}
		public override unsafe object Clone() {
			return new PermissionsList(m_pAcl);
		}
		public void GrantAccess(AccessEntry ace )
        {
			GrantAccess(ace.Trustee,ace.Rights,ace.Inheritance);
		}
		public void SetAccess(AccessEntry ace )
        {
			SetAccess(ace.Trustee,ace.Rights,ace.Inheritance);
		}
		public void DenyAccess(AccessEntry ace )
        {
			DenyAccess(ace.Trustee,ace.Rights,ace.Inheritance);
		}
		public void GrantAccess(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance )
        {
			// GRANT_ACCESS adds these rights to any the trustee is already allowed.
			SetEntry(trustee,rights,inheritance,Win32.GRANT_ACCESS);
		}
		public void SetAccess(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance )
        {
			// SET_ACCESS replaces the trustee's allowed rights with exactly these.
			SetEntry(trustee,rights,inheritance,Win32.SET_ACCESS);
		}
		public void DenyAccess(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance )
        {
			// DENY_ACCESS adds an access-denied entry for the trustee.
			SetEntry(trustee,rights,inheritance,Win32.DENY_ACCESS);
		}

	}//class
}//namespace
