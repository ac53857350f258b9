/*
 * Reads and writes the DACL, SACL and group of a Windows object, addressed either by name or by
 * handle; a zero handle selects the by-name calls. The DACL and SACL are each read once into a
 * cached list whose OnAclChange is WriteList. Every committed edit in such a list is therefore
 * written straight back to the object. SACL reads and writes run inside EnableSecurityPrivilege,
 * and its token is destroyed when the call ends.
 */
using System;
using System.Runtime.InteropServices;

namespace bralavo {
	public class SecuredObject : ICloneable 
    {
		/// <summary>
		/// Set only by the name constructor, which leaves objHandle zero so the by-name calls are
		/// chosen.
		/// </summary>
		internal unsafe MString *objName;
		internal IntPtr objHandle;
		internal SecuredObjectType objType;
		internal PermissionsList perms;
		internal AuditingList audit;
		/// <summary>
		/// Writes only the parts named by secInfo, and callers here pass null for the rest. A
		/// nonzero Win32 result is thrown as Win32Exception.
		/// </summary>
		internal unsafe void SetInfo(uint secInfo , Win32 ._SID* pOwner
			, Win32 ._SID* pGroup , Win32 ._ACL* pDacl , Win32 ._ACL* pSacl )
        {
			uint rslt = 0;
			if(objHandle == IntPtr.Zero ) {
				rslt = Module.SetNamedSecurityInfoA(objName->Str,(int)objType,secInfo,pOwner,pGroup,pDacl,pSacl);
			}
			else {
				rslt = Module.SetSecurityInfo(objHandle.ToPointer(),(int)objType,secInfo,pOwner,pGroup,pDacl,pSacl);
			}
			if(rslt != 0 ) {
				throw new System.ComponentModel.Win32Exception((int)rslt);
			}
		}
		public SecuredObject(IntPtr hObject , SecuredObjectType ObjectType ) 
        {
			objHandle = hObject;
			objType = ObjectType ;
		}
		public unsafe SecuredObject(string name , SecuredObjectType ObjectType ) 
        {
			objName = (MString*) Marshal.AllocHGlobal(sizeof(MString));
			Module.MString_Construct(objName,name);
			objType = ObjectType ;
		}
		/// <summary>
		/// Reads the DACL or the SACL into a new list whose commits are written back by WriteList.
		/// </summary>
		internal unsafe AccessList ReadList(bool bDacl ) 
        {
			uint secInfo = bDacl ? Win32.DACL_SECURITY_INFORMATION : Win32.SACL_SECURITY_INFORMATION;
			Win32 ._ACL* pAcl = null;
			// Only one of the two output slots is supplied, so the call returns just the requested
			// ACL into pAcl.
			Win32 ._ACL** ppDacl = bDacl ? &pAcl : null;
			Win32 ._ACL** ppSacl = bDacl ? null : &pAcl;
			uint rslt = 0;
			SecurityDescriptorBuffer sd;
			CAccessToken token;
			Module.SecurityDescriptorBuffer_Construct(&sd,0);
			if(!bDacl ) {
				EnableSecurityPrivilege(&token);
			}
			try {
				void** ppSD = (void**) Module.SecurityDescriptorBuffer_Address(&sd);
				if(objHandle == IntPtr.Zero ) {
					rslt = Module.GetNamedSecurityInfoA(objName->Str,(int)objType,secInfo,null,null,ppDacl,ppSacl,ppSD);
				}
				else {
					rslt = Module.GetSecurityInfo(objHandle.ToPointer(),(int)objType,secInfo,null,null,ppDacl,ppSacl,ppSD);
				}
				if(rslt != 0 ) {
					throw new System.ComponentModel.Win32Exception((int)rslt);
				}
				// pAcl points inside the security descriptor held by sd. The list copies it
				// through Assign before the finally block destroys sd.
				AccessList list = bDacl ? new PermissionsList(pAcl) : new AuditingList(pAcl);
				// From here on, every Commit on the list calls WriteList, which writes the whole
				// ACL back.
				list.OnAclChange = WriteList;
				return list;
			}
			finally {
				if(!bDacl ) {
					Module.CAccessToken_Destroy(&token);
				}
				Module.SecurityDescriptorBuffer_Destroy(&sd);
			}
		}
		internal unsafe void WriteList(AccessList acl ) 
        {
			if(acl.isDacl ) {
				SetInfo(Win32.DACL_SECURITY_INFORMATION,null,null,acl.m_pAcl,null);
				return;
			}
			CAccessToken token;
			// The privilege is enabled before SetInfo and ended by destroying the token in
			// finally, even when SetInfo throws.
			EnableSecurityPrivilege(&token);
			try {
				SetInfo(Win32.SACL_SECURITY_INFORMATION,null,null,null,acl.m_pAcl);
			}
			finally {
				Module.CAccessToken_Destroy(&token);
			}
		}
		/// <summary>
		/// A SACL is read or written only with SeSecurityPrivilege enabled on the thread's token;
		/// CAccessToken_Destroy ends it.
		/// </summary>
		internal static unsafe void EnableSecurityPrivilege(CAccessToken* token ) 
        {
			MString name;
			Win32 ._TOKEN_PRIVILEGES tp = new Win32 ._TOKEN_PRIVILEGES();
			Module.CAccessToken_Construct(token);
			Module.MString_Construct(&name,Win32.SE_SECURITY_NAME);
			tp.PrivilegeCount = 1;
			tp.Privileges.Attributes = Win32.SE_PRIVILEGE_ENABLED;
			Module.LookupPrivilegeValueA(null,Module.MString_ToPointer(&name),&tp.Privileges.Luid);
			Module.MString_Destroy(&name);
			Module.AdjustTokenPrivileges(token->m_hToken,0,&tp,0,null,null);
		}
		public PermissionsList Permissions 
        {
			get {
				// Read once and cached, so later calls return the same list.
				if(perms == null ) {
					perms = (PermissionsList) ReadList(true);
				}
				return perms;
			}
		}
		public AuditingList Auditing 
        {
			get {
				if(audit == null ) {
					audit = (AuditingList) ReadList(false);
				}
				return audit;
			}
		}
		public virtual unsafe object Clone() 
        {
			SecuredObject newObj = null;
			if(objHandle == IntPtr.Zero ) {
				newObj = new SecuredObject(new string(objName->Str),objType);
			}
			else {
				// The clone shares the same handle value. A by-name clone gets its own copy of the
				// name.
				newObj = new SecuredObject(objHandle,objType);
			}
			return newObj;
		}

		public unsafe WindowsUser Group 
        {
			set  
            {
				SetInfo(Win32.GROUP_SECURITY_INFORMATION,null,value.m_pSid,null,null);
			}
		}
	}//class
}//namespace
