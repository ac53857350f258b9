// Fields of these structs are filled by native code.
#pragma warning disable 0649

namespace bralavo
{
    /// <summary>
    /// The Windows constants and structures that the library passes to advapi32, with Windows'
    /// own values and layouts, since SIDs and ACEs are read in place.
    /// </summary>
    internal unsafe class Win32
    {
        /// <summary>
        /// Access-mask bits with Windows' values; the combined masks below are unions of them. For
        /// example, FILE_GENERIC_READ 0x120089 = SYNCHRONIZE 0x100000 | READ_CONTROL 0x20000 |
        /// FILE_READ_ATTRIBUTES 0x80 | FILE_READ_EA 0x8 | FILE_READ_DATA 0x1.
        /// </summary>
        internal const uint DELETE = 0x10000;
        internal const uint READ_CONTROL = 0x20000;
        internal const uint WRITE_DAC = 0x40000;
        internal const uint WRITE_OWNER = 0x80000;
        internal const uint SYNCHRONIZE = 0x100000;
        internal const uint GENERIC_ALL = 0x10000000;
        internal const uint GENERIC_EXECUTE = 0x20000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint KEY_READ = 0x20019;
        internal const uint KEY_WRITE = 0x20006;
        /// <summary>
        /// Equal to KEY_READ, so read and execute rights on a registry key produce the same mask.
        /// </summary>
        internal const uint KEY_EXECUTE = KEY_READ;
        internal const uint KEY_ALL_ACCESS = 0xF003F;
        internal const uint FILE_READ_DATA = 0x1;
        internal const uint FILE_WRITE_DATA = 0x2;
        internal const uint FILE_APPEND_DATA = 0x4;
        internal const uint FILE_READ_EA = 0x8;
        internal const uint FILE_WRITE_EA = 0x10;
        internal const uint FILE_EXECUTE = 0x20;
        internal const uint FILE_READ_ATTRIBUTES = 0x80;
        internal const uint FILE_WRITE_ATTRIBUTES = 0x100;
        internal const uint FILE_ALL_ACCESS = 0x1F01FF;
        internal const uint FILE_GENERIC_READ = 0x120089;
        /// <summary>
        /// 0x1200A0 = SYNCHRONIZE 0x100000 | READ_CONTROL 0x20000 | FILE_READ_ATTRIBUTES 0x80 |
        /// FILE_EXECUTE 0x20.
        /// </summary>
        internal const uint FILE_GENERIC_EXECUTE = 0x1200A0;

        /// <summary>
        /// Bits of _ACE_HEADER.AceFlags. INHERITED_ACE 0x10 marks an entry taken from the parent,
        /// and the audit bits 0x40 and 0x80 say whether an audit entry applies to successful or
        /// failed access.
        /// </summary>
        internal const byte OBJECT_INHERIT_ACE = 0x1;
        internal const byte CONTAINER_INHERIT_ACE = 0x2;
        internal const byte NO_PROPAGATE_INHERIT_ACE = 0x4;
        internal const byte INHERIT_ONLY_ACE = 0x8;
        internal const byte INHERITED_ACE = 0x10;
        internal const byte SUCCESSFUL_ACCESS_ACE_FLAG = 0x40;
        internal const byte FAILED_ACCESS_ACE_FLAG = 0x80;

        /// <summary>
        /// Values of _ACE_HEADER.AceType. The allowed, denied and audit types 0 to 2 share the
        /// _ACCESS_ALLOWED_ACE layout, with the mask followed by the SID.
        /// </summary>
        internal const byte ACCESS_ALLOWED_ACE_TYPE = 0;
        internal const byte ACCESS_DENIED_ACE_TYPE = 1;
        internal const byte SYSTEM_AUDIT_ACE_TYPE = 2;
        internal const byte SYSTEM_ALARM_ACE_TYPE = 3;
        internal const byte ACCESS_ALLOWED_OBJECT_ACE_TYPE = 5;
        internal const byte ACCESS_DENIED_OBJECT_ACE_TYPE = 6;
        internal const byte SYSTEM_AUDIT_OBJECT_ACE_TYPE = 7;
        internal const byte SYSTEM_ALARM_OBJECT_ACE_TYPE = 8;

        /// <summary>
        /// SE_OBJECT_TYPE values naming the kind of object a security call addresses; the tests
        /// pass SE_FILE_OBJECT's value 1 directly.
        /// </summary>
        internal const int SE_UNKNOWN_OBJECT_TYPE = 0;
        internal const int SE_FILE_OBJECT = 1;
        internal const int SE_SERVICE = 2;
        internal const int SE_PRINTER = 3;
        internal const int SE_REGISTRY_KEY = 4;
        internal const int SE_LMSHARE = 5;
        internal const int SE_KERNEL_OBJECT = 6;
        internal const int SE_WINDOW_OBJECT = 7;
        internal const int SE_DS_OBJECT = 8;
        internal const int SE_DS_OBJECT_ALL = 9;
        internal const int SE_PROVIDER_DEFINED_OBJECT = 10;
        internal const int SE_WMIGUID_OBJECT = 11;
        internal const int SE_REGISTRY_WOW64_32KEY = 12;

        /// <summary>
        /// SECURITY_INFORMATION bits choosing which part of a descriptor is read or written: the
        /// group SID, the permission list or the audit list.
        /// </summary>
        internal const uint GROUP_SECURITY_INFORMATION = 0x2;
        internal const uint DACL_SECURITY_INFORMATION = 0x4;
        internal const uint SACL_SECURITY_INFORMATION = 0x8;

        /// <summary>
        /// ACCESS_MODE values given to SetEntriesInAclA.
        /// </summary>
        internal const int GRANT_ACCESS = 1;
        /// <summary>
        /// SET_ACCESS replaces a trustee's allowed rights, whereas GRANT_ACCESS adds to them;
        /// DENY_ACCESS adds a denying entry.
        /// </summary>
        internal const int SET_ACCESS = 2;
        internal const int DENY_ACCESS = 3;
        /// <summary>
        /// Audit modes; the resulting audit entries carry the success or failure flag 0x40 or 0x80
        /// from above.
        /// </summary>
        internal const int SET_AUDIT_SUCCESS = 5;
        internal const int SET_AUDIT_FAILURE = 6;

        /// <summary>
        /// Size of the sub-authority arrays that the WindowsUser constructors fill.
        /// </summary>
        internal const int SID_MAX_SUB_AUTHORITIES = 15;
        /// <summary>
        /// TOKEN_INFORMATION_CLASS value that makes GetTokenInformation return a _TOKEN_USER.
        /// </summary>
        internal const int TokenUser = 1;
        internal const uint SE_PRIVILEGE_ENABLED = 0x2;
        /// <summary>
        /// Privilege that Windows requires enabled in the token before an audit list can be read or
        /// written.
        /// </summary>
        internal const string SE_SECURITY_NAME = "SeSecurityPrivilege";
        /// <summary>
        /// The only error CheckSizeCall tolerates from the sizing call of a size-first pair.
        /// </summary>
        internal const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Six bytes laid out as in a Windows SID, so the struct can be read in place inside one.
        /// </summary>
        internal struct _SID_IDENTIFIER_AUTHORITY
        {
            internal fixed byte Value[6];
        }

        internal struct _SID
        {
            internal byte Revision;
            internal byte SubAuthorityCount;
            internal _SID_IDENTIFIER_AUTHORITY IdentifierAuthority;
            /// <summary>
            /// Declared with one element, but SubAuthorityCount values follow in memory, so a SID
            /// is longer than sizeof(_SID) and its real length comes from GetSidLengthRequired.
            /// </summary>
            internal fixed uint SubAuthority[1];
        }

        /// <summary>
        /// List header only: the AceCount entries follow it directly, each AceSize bytes long, all
        /// within AclSize bytes.
        /// </summary>
        internal struct _ACL
        {
            internal byte AclRevision;
            internal byte Sbz1;
            internal ushort AclSize;
            internal ushort AceCount;
            internal ushort Sbz2;
        }

        internal struct _ACE_HEADER
        {
            internal byte AceType;
            internal byte AceFlags;
            internal ushort AceSize;
        }

        internal struct _ACCESS_ALLOWED_ACE
        {
            internal _ACE_HEADER Header;
            /// <summary>
            /// SidStart is the first four bytes of the trustee's SID, which continues past the end
            /// of the struct.
            /// </summary>
            internal uint Mask;
            internal uint SidStart;
        }

        /// <summary>
        /// ptstrName is typed as a SID pointer, so trustees are passed by SID rather than by name
        /// text.
        /// </summary>
        internal struct _TRUSTEE_A
        {
            internal _TRUSTEE_A* pMultipleTrustee;
            internal int MultipleTrusteeOperation;
            internal int TrusteeForm;
            internal int TrusteeType;
            internal _SID* ptstrName;
        }

        /// <summary>
        /// One request to SetEntriesInAclA: the access mask, an ACCESS_MODE such as GRANT_ACCESS,
        /// the inheritance flags and the trustee.
        /// </summary>
        internal struct _EXPLICIT_ACCESS_A
        {
            internal uint grfAccessPermissions;
            internal int grfAccessMode;
            internal uint grfInheritance;
            internal _TRUSTEE_A Trustee;
        }

        internal struct _SID_AND_ATTRIBUTES
        {
            internal _SID* Sid;
            internal uint Attributes;
        }

        internal struct _TOKEN_USER
        {
            internal _SID_AND_ATTRIBUTES User;
        }

        internal struct _LUID
        {
            internal uint LowPart;
            internal int HighPart;
        }

        internal struct _LUID_AND_ATTRIBUTES
        {
            internal _LUID Luid;
            internal uint Attributes;
        }

        /// <summary>
        /// Holds one privilege, as the library adjusts one at a time.
        /// </summary>
        internal struct _TOKEN_PRIVILEGES
        {
            internal uint PrivilegeCount;
            /// <summary>
            /// A single entry instead of an array, which matches the Windows layout only while
            /// PrivilegeCount is 1.
            /// </summary>
            internal _LUID_AND_ATTRIBUTES Privileges;
        }

        internal struct _PRIVILEGE_SET
        {
            internal uint PrivilegeCount;
            internal uint Control;
            /// <summary>
            /// Also sized for exactly one privilege.
            /// </summary>
            internal _LUID_AND_ATTRIBUTES Privilege;
        }

        /// <summary>
        /// Only handled through pointers; the descriptors are returned by the Get*SecurityInfo calls.
        /// </summary>
        internal struct _SECURITY_DESCRIPTOR
        {
            internal byte Revision;
            internal byte Sbz1;
            internal ushort Control;
        }
    }
}
