/*
 * Declares the change-callback type and the enums that map Windows security constants to public
 * names. AccessRights and AceInheritanceFlags are flag sets combined with bitwise OR.
 * SecuredObjectType and AceType are single codes passed to or read from native calls.
 */
using System;

namespace bralavo {
	/// <summary>
	/// Commit invokes this with the list that changed. SecuredObject assigns its WriteList as the
	/// handler.
	/// </summary>
	internal delegate void AclChangeHandler(AccessList acl);

	[FlagsAttribute()]
	public enum AccessRights : uint 
    {
		/// <summary>
		/// The low 16 bits hold object-specific rights. StandardRightsAll covers bits 16 to 20.
		/// </summary>
		SpecificRightsAll = 0xFFFF,
		StandardRightsAll =  0x1F0000,
		Synchronize = Win32.SYNCHRONIZE ,
		WriteOwner = Win32.WRITE_OWNER ,
		WriteDac = Win32.WRITE_DAC ,
		ReadControl =  Win32.READ_CONTROL ,
		Delete = Win32.DELETE ,
		GenericAll = Win32.GENERIC_ALL ,
		GenericExecute = Win32.GENERIC_EXECUTE ,
		GenericWrite =  Win32.GENERIC_WRITE ,
		GenericRead = Win32.GENERIC_READ ,
		KeyExecute = Win32.KEY_EXECUTE ,
		KeyWrite = Win32.KEY_WRITE ,
		KeyRead = Win32.KEY_READ ,
		KeyAllAccess = Win32.KEY_ALL_ACCESS ,
		FileReadExecuteUnsync = 0x200A9 ,
		/// <summary>
		/// The Unsync forms leave out SYNCHRONIZE. FileReadUnsync equals FileRead without that bit,
		/// and FileWriteUnsync, compared with FileWrite, also drops READ_CONTROL.
		/// </summary>
		FileWriteUnsync = Win32.FILE_WRITE_DATA | Win32.FILE_APPEND_DATA | Win32.FILE_WRITE_EA | Win32.FILE_WRITE_ATTRIBUTES ,
		FileReadUnsync = Win32.READ_CONTROL | Win32.FILE_READ_DATA |  Win32.FILE_READ_ATTRIBUTES | Win32.FILE_READ_EA,
		FileModify = Win32.FILE_GENERIC_EXECUTE | Win32.DELETE | Win32.FILE_WRITE_EA | Win32.FILE_WRITE_DATA | Win32.FILE_WRITE_ATTRIBUTES | Win32.FILE_APPEND_DATA | Win32.FILE_GENERIC_READ ,
		FileReadExecute = Win32.FILE_GENERIC_READ | Win32.FILE_GENERIC_EXECUTE ,
		FileExecute = Win32.FILE_READ_ATTRIBUTES | Win32.READ_CONTROL |  Win32.FILE_EXECUTE | Win32.SYNCHRONIZE,
		FileWrite = Win32.READ_CONTROL | Win32.FILE_WRITE_DATA | Win32.FILE_WRITE_ATTRIBUTES | Win32.FILE_APPEND_DATA | Win32.FILE_WRITE_EA |  Win32.SYNCHRONIZE,
		FileRead = Win32.READ_CONTROL | Win32.FILE_READ_DATA | Win32.FILE_READ_ATTRIBUTES  | Win32.FILE_READ_EA | Win32.SYNCHRONIZE,
		FileFullControl = Win32.FILE_ALL_ACCESS
	} ;

	[FlagsAttribute()]
	public enum AceInheritanceFlags : byte  {
		FailedAccess = Win32.FAILED_ACCESS_ACE_FLAG ,
		SuccessfulAccess = Win32.SUCCESSFUL_ACCESS_ACE_FLAG ,
		Inherited = Win32.INHERITED_ACE ,
		InheritOnly = Win32.INHERIT_ONLY_ACE ,
		NoPropagateInherit = Win32.NO_PROPAGATE_INHERIT_ACE ,
		ContainerInherit = Win32.CONTAINER_INHERIT_ACE ,
		ObjectInherit = Win32.OBJECT_INHERIT_ACE
	};

	/// <summary>
	/// Passed as an int object-type code to the get and set security-info calls in SecuredObject.
	/// </summary>
	public enum SecuredObjectType : int {
		RegistryWOW64_32Key = Win32.SE_REGISTRY_WOW64_32KEY ,
		WMIGuidObject = Win32.SE_WMIGUID_OBJECT ,
		ProviderDefinedObject = Win32.SE_PROVIDER_DEFINED_OBJECT ,
		DSObjectAll = Win32.SE_DS_OBJECT_ALL ,
		DSObject = Win32.SE_DS_OBJECT ,
		WindowObject = Win32.SE_WINDOW_OBJECT ,
		KernelObject = Win32.SE_KERNEL_OBJECT ,
		LMShare = Win32.SE_LMSHARE ,
		Printer = Win32.SE_PRINTER ,
		Service = Win32.SE_SERVICE ,
		FileObject = Win32.SE_FILE_OBJECT ,
		UnknownObjectType = Win32.SE_UNKNOWN_OBJECT_TYPE ,
		RegistryKey = Win32.SE_REGISTRY_KEY
	};

	public enum AceType : byte 
    {
		/// <summary>
		/// AccessEntry assigns this when no native type applies. That covers entries made through
		/// the public constructor and access modes the switch does not map.
		/// </summary>
		Undefined = 0xff , 
		SystemAlarmObject = Win32.SYSTEM_ALARM_OBJECT_ACE_TYPE ,
		SystemAuditObject = Win32.SYSTEM_AUDIT_OBJECT_ACE_TYPE, 
		AccessDeniedObject = Win32.ACCESS_DENIED_OBJECT_ACE_TYPE ,
		AccessAllowedObject = Win32.ACCESS_ALLOWED_OBJECT_ACE_TYPE,
		SystemAlarm = Win32.SYSTEM_ALARM_ACE_TYPE ,
		SystemAudit = Win32.SYSTEM_AUDIT_ACE_TYPE, 
		AccessDenied = Win32.ACCESS_DENIED_ACE_TYPE ,
		AccessAllowed = Win32.ACCESS_ALLOWED_ACE_TYPE
	};

}//namespace
