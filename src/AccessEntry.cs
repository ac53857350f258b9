/*
 * Represents one access control entry as managed values: rights mask, header flags, type and
 * trustee. An entry comes from a native ACE read out of an ACL, from an explicit-access record, or
 * from the public constructor. Equals compares an entry back against a native ACE field by field.
 */
using System;
using System.Runtime.InteropServices;

namespace bralavo {
	public class AccessEntry 
	{
		internal AccessRights m_rights;
		internal AceInheritanceFlags m_inheritance;
		internal AceType m_type;
		internal WindowsUser m_trustee;
		/// <summary>
		/// Entries built here have type Undefined. The list methods that accept an entry use only
		/// its trustee, rights and inheritance.
		/// </summary>
		public AccessEntry(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance ) 
        {
			m_trustee = trustee;
			m_rights = rights;
			m_inheritance = inheritance;
			m_type = AceType.Undefined;
		}
		internal unsafe AccessEntry(Win32 ._ACCESS_ALLOWED_ACE * pAce ) 
        {
			m_rights = (AccessRights) pAce->Mask;
			m_inheritance = (AceInheritanceFlags) pAce->Header.AceFlags;
			m_type = (AceType) pAce->Header.AceType;
			// SidStart is the first field of the SID stored inline after the mask, so its address
			// is the SID itself.
			m_trustee
				= new WindowsUser((Win32 ._SID*)&pAce->SidStart );
		}
		internal unsafe AccessEntry(Win32 ._EXPLICIT_ACCESS_A * pAce ) 
        {
			m_rights = (AccessRights) pAce->grfAccessPermissions;
			// grfInheritance is truncated to a byte to fit the byte-sized enum; the access mode is
			// not an ACE type code, so it is mapped to the type of the ACE it produces.
			m_inheritance = (AceInheritanceFlags) (byte)pAce->grfInheritance;
			m_type = pAce->grfAccessMode switch {
				Win32.GRANT_ACCESS or Win32.SET_ACCESS => AceType.AccessAllowed,
				Win32.DENY_ACCESS => AceType.AccessDenied,
				Win32.SET_AUDIT_SUCCESS or Win32.SET_AUDIT_FAILURE => AceType.SystemAudit,
				_ => AceType.Undefined };
			m_trustee = new WindowsUser(pAce->Trustee.ptstrName );
		}
		[return: MarshalAs(UnmanagedType.U1)]
		internal unsafe bool Equals(Win32 ._ACCESS_ALLOWED_ACE *ace ) {
			// Matches only when the mask, flag byte, type byte and trustee SID all agree.
			if(ace->Mask == (uint)m_rights 
				&& ace->Header.AceFlags == (byte)m_inheritance 
				&& ace->Header.AceType == (byte)m_type 
				&& Module.EqualSid(m_trustee.m_pSid, &ace->SidStart) != 0 ) {

				return true;
			}
			return false;
		}
		public AccessRights Rights  { get { return m_rights; } }
		public AceInheritanceFlags Inheritance { get { return m_inheritance; } }
		public AceType Type{ get { return m_type; } }
		public WindowsUser Trustee { get { return m_trustee; } }
		public bool IsInherited { [return: MarshalAs(UnmanagedType.U1)] get {
			return ( ( m_inheritance & AceInheritanceFlags.Inherited ) == AceInheritanceFlags.Inherited );
		}}
	}//class

}//namespace
