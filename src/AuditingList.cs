/*
 * Specializes the access list for a system ACL. Audit-success and audit-failure entries are merged
 * in by SetEntry, and each call commits unless a batch is open.
 */
namespace bralavo {
	public partial class AuditingList : AccessList 
    {
		internal unsafe AuditingList(Win32 ._ACL* pAcl ) : base(pAcl,false) {}
		public override unsafe object Clone() {
			// The clone gets no change handler, so its edits are not written to any object.
			return new AuditingList(m_pAcl);
		}
		public void SetAuditSuccess(AccessEntry ace )
        {
			SetAuditSuccess(ace.Trustee,ace.Rights,ace.Inheritance);
		}
		public void SetAuditFailure(AccessEntry ace )
        {
			SetAuditFailure(ace.Trustee,ace.Rights,ace.Inheritance);
		}
		public void SetAuditSuccess(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance )
        {
			SetEntry(trustee,rights,inheritance,Win32.SET_AUDIT_SUCCESS);
		}
		public void SetAuditFailure(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance )
        {
			SetEntry(trustee,rights,inheritance,Win32.SET_AUDIT_FAILURE);
		}
	}//class
}//namespace
