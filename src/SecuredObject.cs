using System;

namespace bralavo {
	public class SecuredObject : ICloneable 
    {
		internal unsafe MString *objName;
		internal IntPtr objHandle;
		internal SecuredObjectType objType;
		internal PermissionsList perms;
		internal AuditingList audit;
		internal unsafe void SetInfo(uint secInfo , Win32 ._SID* pOwner
			, Win32 ._SID* pGroup , Win32 ._ACL* pDacl , Win32 ._ACL* pSacl )
        {
			uint rslt = 0;
			// The Windows object-type code passed to both Set calls.
			int n = (int)objType;
			// With no handle the object is addressed by its ANSI name.
			if(objHandle == IntPtr.Zero ) {
				rslt = Module.SetNamedSecurityInfoA(objName->Str,n ,secInfo,pOwner,pGroup,pDacl,pSacl);
			}
			else {
				rslt = Module.SetSecurityInfo(objHandle.ToPointer(),n,secInfo,pOwner,pGroup,pDacl,pSacl);
			}
			// Both calls return a Win32 error code; any nonzero result becomes a Win32Exception.
			if(rslt != 0 ) {
				throw new System.ComponentModel.Win32Exception((int)rslt);
			}
		}
		public SecuredObject(IntPtr hObject , SecuredObjectType ObjectType ) 
        {
			objHandle = hObject;
			objType = ObjectType ;
		}
		public virtual unsafe new object Clone() 
        {
			SecuredObject newObj = null;
			if(objHandle == IntPtr.Zero ) {
				IntPtr pName = default (IntPtr );
				// The name pointer is passed as the handle, so the clone is addressed by handle
				// rather than by name.
				pName = new IntPtr(objName);
				newObj = new SecuredObject(pName,objType);
			}
			else {
				newObj = new SecuredObject(objHandle,objType);
			}
			return newObj;
		}

		public unsafe WindowsUser Group 
        {
			set  
            {
				// GROUP_SECURITY_INFORMATION limits the write to the group; the owner and both
				// lists are left unchanged.
				SetInfo(Win32.GROUP_SECURITY_INFORMATION,null,value.m_pSid,null,null);
			}
		}
	}//class
}//namespace
