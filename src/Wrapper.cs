/*
 * Provides the native-interop layer: P/Invoke declarations for advapi32, kernel32 and the C
 * runtime, plus small structs that each own one native pointer. Static Module functions drive
 * those structs in the style of C++ constructors and destructors. The buffer structs share one
 * lifecycle: Construct sets m_p to null and allocates zeroed LocalAlloc memory only for a nonzero
 * size, and Get, GetPointer and Address expose the block to API calls. Release hands the block to
 * the caller and clears m_p, and Destroy frees whatever is still held with LocalFree. MString
 * instead keeps an ANSI copy of a managed string in HGlobal memory, and CAccessToken pairs
 * self-impersonation with opening the thread token.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using bralavo;

namespace bralavo
{
    /// <summary>
    /// Holds a null-terminated ANSI copy of a managed string, made by Marshal.StringToHGlobalAnsi,
    /// for the ANSI API calls. MString_Free releases it.
    /// </summary>
    internal unsafe struct MString
    {
        internal void* m_p;

        internal sbyte* Str
        {
            get { return (sbyte*)m_p; }
        }
    }

    /// <summary>
    /// Holds the current thread's token handle between CAccessToken_Construct and
    /// CAccessToken_Destroy.
    /// </summary>
    internal unsafe struct CAccessToken
    {
        internal void* m_hToken;
    }

    /// <summary>
    /// m_p is the only field, so a pointer to the struct is also a pointer to m_p. The Address
    /// functions rely on this, and the same holds for the buffer structs below.
    /// </summary>
    internal unsafe struct SidBuffer
    {
        internal void* m_p;
    }

    internal unsafe struct CharBuffer
    {
        internal void* m_p;
    }

    internal unsafe struct AclBuffer
    {
        internal void* m_p;
    }

    internal unsafe struct TokenUserBuffer
    {
        internal void* m_p;
    }

    internal unsafe struct SecurityDescriptorBuffer
    {
        internal void* m_p;
    }
}

[SuppressUnmanagedCodeSecurity]
internal unsafe partial class Module
{
    /// <summary>
    /// Impersonation level passed to ImpersonateSelf so the calling thread gets a token of its own
    /// to open.
    /// </summary>
    private const int SecurityImpersonation = 2;
    private const uint TOKEN_ALL_ACCESS = 0xf01ff;
    private const uint TOKEN_READ = 131080;
    /// <summary>
    /// Makes LocalAlloc and LocalReAlloc return zero-filled bytes, so a fresh buffer reads as all
    /// zeros.
    /// </summary>
    private const uint LMEM_ZEROINIT = 64;
    /// <summary>
    /// Lets LocalReAlloc move a fixed block that cannot grow in place.
    /// </summary>
    private const uint LMEM_MOVEABLE = 2;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int CopySid(uint nDestinationSidLength, void* pDestinationSid, void* pSourceSid);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetLengthSid(void* pSid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetLastError();
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int LookupAccountNameA(sbyte* lpSystemName, sbyte* lpAccountName, void* Sid, uint* cbSid, sbyte* ReferencedDomainName, uint* cbReferencedDomainName, int* peUse);
    /// <summary>
    /// Bytes needed for a SID with the given sub-authority count: 8 header bytes plus 4 per
    /// sub-authority, so a count of 2 gives 16.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetSidLengthRequired(byte nSubAuthorityCount);
    [DllImport("msvcrt", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* memcpy(void* pDestination, void* pSource, uint nCount);
    /// <summary>
    /// Returns a pointer into the SID itself, so writing through it sets sub-authority n in place.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint* GetSidSubAuthority(void* pSid, uint nSubAuthority);
    /// <summary>
    /// Fills only the revision, the authority and the count; the sub-authority values are written
    /// afterwards through GetSidSubAuthority.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int InitializeSid(void* Sid, Win32._SID_IDENTIFIER_AUTHORITY* pIdentifierAuthority, byte nSubAuthorityCount);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int GetTokenInformation(void* TokenHandle, int TokenInformationClass, void* TokenInformation, uint TokenInformationLength, uint* ReturnLength);
    /// <summary>
    /// On success Sid points at a LocalAlloc block. It can therefore be stored into a SidBuffer
    /// through SidBuffer_Address and freed by SidBuffer_Destroy.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int ConvertStringSidToSidA(sbyte* StringSid, void** Sid);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int LookupAccountSidA(sbyte* lpSystemName, void* Sid, sbyte* lpName, uint* cbName, sbyte* ReferencedDomainName, uint* cbReferencedDomainName, int* peUse);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern void* LocalFree(void* hMem);
    /// <summary>
    /// The returned string is LocalAlloc memory, which fits CharBuffer_Address and
    /// CharBuffer_Destroy.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int ConvertSidToStringSidA(void* Sid, sbyte** StringSid);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int EqualSid(void* pSid1, void* pSid2);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern void* GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int OpenProcessToken(void* hProcess, uint dwDesiredAccess, void** TokenHandle);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int GetAce(Win32._ACL* pAcl, uint dwAceIndex, void** pAce);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int DeleteAce(Win32._ACL* pAcl, uint dwAceIndex);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int GetAclInformation(Win32._ACL* pAcl, void* pAclInformation, uint nAclInformationLength, int dwAclInformationClass);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int InitializeAcl(Win32._ACL* pAcl, uint nAclLength, uint dwAclRevision);
    /// <summary>
    /// This call and the Get and Set security-info calls below return a Win32 error code directly,
    /// 0 for success, rather than a BOOL.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint SetEntriesInAclA(uint cCountOfExplicitEntries, Win32._EXPLICIT_ACCESS_A* pListOfExplicitEntries, Win32._ACL* OldAcl, Win32._ACL** NewAcl);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern void BuildTrusteeWithSidA(Win32._TRUSTEE_A* pTrustee, void* pSid);
    [DllImport("msvcrt", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* memset(void* ptr, int value, uint count);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetEffectiveRightsFromAclA(Win32._ACL* pacl, Win32._TRUSTEE_A* pTrustee, uint* pAccessRights);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetAuditedPermissionsFromAclA(Win32._ACL* pacl, Win32._TRUSTEE_A* pTrustee, uint* pSuccessfulAuditedRights, uint* pFailedAuditRights);
    /// <summary>
    /// ppSecurityDescriptor receives a LocalAlloc block. The owner, group and list pointers point
    /// inside that block, so they stay valid only while it is held.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetSecurityInfo(void* handle, int ObjectType, uint SecurityInfo, void** ppsidOwner, void** ppsidGroup, Win32._ACL** ppDacl, Win32._ACL** ppSacl, void** ppSecurityDescriptor);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint GetNamedSecurityInfoA(sbyte* pObjectName, int ObjectType, uint SecurityInfo, void** ppsidOwner, void** ppsidGroup, Win32._ACL** ppDacl, Win32._ACL** ppSacl, void** ppSecurityDescriptor);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint SetSecurityInfo(void* handle, int ObjectType, uint SecurityInfo, void* psidOwner, void* psidGroup, Win32._ACL* pDacl, Win32._ACL* pSacl);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern uint SetNamedSecurityInfoA(sbyte* pObjectName, int ObjectType, uint SecurityInfo, void* psidOwner, void* psidGroup, Win32._ACL* pDacl, Win32._ACL* pSacl);
    /// <summary>
    /// Binds to the C runtime allocator through the export named in EntryPoint. The @ lets the
    /// keyword new serve as the method name, and blocks from it are freed with delete, not
    /// LocalFree.
    /// </summary>
    [DllImport("msvcrt", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "??2@YAPAXI@Z")]
    public static extern void* @new(uint size);
    [DllImport("msvcrt", SetLastError = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "??3@YAXPAX@Z")]
    public static extern void delete(void* ptr);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int ConvertSecurityDescriptorToStringSecurityDescriptorA(void* pSD, uint RevisionCode, uint SecurityInformation, sbyte** StringSecurityDesc, uint* StringSDLength);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern void* GetCurrentThread();
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int OpenThreadToken(void* Thread, uint DesiredAccess, int OpenAsSelf, void** TokenHandle);
    [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int ImpersonateSelf(int ImpersonationLevel);
    [DllImport("Advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int RevertToSelf();
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int CloseHandle(void* hObject);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int AdjustTokenPrivileges(void* TokenHandle, int DisableAllPrivileges, Win32._TOKEN_PRIVILEGES* NewState, uint BufferLength, Win32._TOKEN_PRIVILEGES* PreviousState, uint* ReturnLength);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int LookupPrivilegeValueA(sbyte* lpSystemName, sbyte* lpName, Win32._LUID* lpLuid);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int PrivilegeCheck(void* ClientToken, Win32._PRIVILEGE_SET* RequiredPrivileges, int* pfResult);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern void* LocalReAlloc(void* hMem, uint uBytes, uint uFlags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern void* LocalAlloc(uint uFlags, uint uBytes);

    /// <summary>
    /// Frees only a non-null block and leaves m_p as it was. MString_Assign overwrites m_p right
    /// after, and MString_Destroy must run only once per string.
    /// </summary>
    public static void MString_Free(MString* p)
    {
        if (p->m_p != null)
        {
            Marshal.FreeHGlobal(new IntPtr(p->m_p));
        }
    }

    public static MString* MString_Construct(MString* p, string s)
    {
        // m_p is cleared first because the struct may be uninitialized stack memory, and
        // MString_Assign frees whatever it finds there.
        p->m_p = null;
        MString_Assign(p, s);
        return p;
    }

    public static void MString_Destroy(MString* p)
    {
        MString_Free(p);
    }

    public static sbyte* MString_GetBuffer(MString* p)
    {
        return (sbyte*)p->m_p;
    }

    public static sbyte* MString_ToPointer(MString* p)
    {
        return (sbyte*)p->m_p;
    }

    public static MString* MString_Assign(MString* p, string s)
    {
        MString_Free(p);
        // Allocates the string's bytes plus one for the terminator, for example 6 for "alice". A
        // null s yields IntPtr.Zero, so m_p becomes null.
        p->m_p = Marshal.StringToHGlobalAnsi(s).ToPointer();
        return p;
    }

    public static CAccessToken* CAccessToken_Construct(CAccessToken* p)
    {
        p->m_hToken = null;
        // Gives the thread an impersonation token copied from the process token, so
        // OpenThreadToken has a thread token to open.
        ImpersonateSelf(SecurityImpersonation);
        // OpenAsSelf set to 1 makes the access check use the process context. If full access is
        // refused, the token is opened again for reading only.
        if (OpenThreadToken(GetCurrentThread(), TOKEN_ALL_ACCESS, 1, &p->m_hToken) == 0)
        {
            OpenThreadToken(GetCurrentThread(), TOKEN_READ, 1, &p->m_hToken);
        }
        return p;
    }

    public static void CAccessToken_Destroy(CAccessToken* p)
    {
        // Closes the handle, then RevertToSelf ends the impersonation begun in Construct.
        // RevertToSelf acts on the calling thread, so Destroy belongs on the same thread as
        // Construct.
        CloseHandle(p->m_hToken);
        RevertToSelf();
    }

    public static SidBuffer* SidBuffer_Construct(SidBuffer* p, int size)
    {
        p->m_p = null;
        // A size of 0 leaves m_p null and allocates nothing, so the buffer can be filled through
        // SidBuffer_Address.
        if (size != 0)
        {
            SidBuffer_Allocate(p, size);
        }
        return p;
    }

    /// <summary>
    /// Takes over an existing block. Destroy frees it with LocalFree, so only LocalAlloc memory
    /// belongs here.
    /// </summary>
    public static SidBuffer* SidBuffer_Construct(SidBuffer* p, Win32._SID* buffer)
    {
        p->m_p = buffer;
        return p;
    }

    public static void SidBuffer_Destroy(SidBuffer* p)
    {
        SidBuffer_Free(p);
    }

    public static Win32._SID* SidBuffer_Resize(SidBuffer* p, int size)
    {
        // Existing bytes are kept and any added bytes are zeroed. The block may move, so pointers
        // obtained before the resize must not be reused.
        p->m_p = LocalReAlloc(p->m_p, (uint)size, LMEM_MOVEABLE | LMEM_ZEROINIT);
        return (Win32._SID*)p->m_p;
    }

    public static Win32._SID* SidBuffer_Release(SidBuffer* p)
    {
        // Ownership passes to the caller. With m_p null, a later Destroy leaves the returned block
        // alone.
        Win32._SID* buffer = (Win32._SID*)p->m_p;
        p->m_p = null;
        return buffer;
    }

    public static Win32._SID* SidBuffer_Get(SidBuffer* p)
    {
        return (Win32._SID*)p->m_p;
    }

    public static void* SidBuffer_GetPointer(SidBuffer* p)
    {
        return p->m_p;
    }

    public static Win32._SID** SidBuffer_Address(SidBuffer* p)
    {
        // Valid only because m_p sits at offset 0, so an API that writes a pointer through this
        // address fills the buffer directly.
        return (Win32._SID**)p;
    }

    /// <summary>
    /// Same lifecycle as SidBuffer, applied to byte strings.
    /// </summary>
    public static CharBuffer* CharBuffer_Construct(CharBuffer* p, int size)
    {
        p->m_p = null;
        if (size != 0)
        {
            CharBuffer_Allocate(p, size);
        }
        return p;
    }

    public static void CharBuffer_Destroy(CharBuffer* p)
    {
        CharBuffer_Free(p);
    }

    public static sbyte* CharBuffer_Resize(CharBuffer* p, int size)
    {
        p->m_p = LocalReAlloc(p->m_p, (uint)size, LMEM_MOVEABLE | LMEM_ZEROINIT);
        return (sbyte*)p->m_p;
    }

    public static sbyte* CharBuffer_Get(CharBuffer* p)
    {
        return (sbyte*)p->m_p;
    }

    public static sbyte** CharBuffer_Address(CharBuffer* p)
    {
        return (sbyte**)p;
    }

    /// <summary>
    /// Same lifecycle, applied to ACLs. A block taken out with AclBuffer_Release must later be
    /// freed with LocalFree.
    /// </summary>
    public static AclBuffer* AclBuffer_Construct(AclBuffer* p, int size)
    {
        p->m_p = null;
        if (size != 0)
        {
            AclBuffer_Allocate(p, size);
        }
        return p;
    }

    public static void AclBuffer_Destroy(AclBuffer* p)
    {
        AclBuffer_Free(p);
    }

    public static Win32._ACL* AclBuffer_Release(AclBuffer* p)
    {
        Win32._ACL* buffer = (Win32._ACL*)p->m_p;
        p->m_p = null;
        return buffer;
    }

    public static Win32._ACL* AclBuffer_Get(AclBuffer* p)
    {
        return (Win32._ACL*)p->m_p;
    }

    public static void* AclBuffer_GetPointer(AclBuffer* p)
    {
        return p->m_p;
    }

    public static Win32._ACL** AclBuffer_Address(AclBuffer* p)
    {
        return (Win32._ACL**)p;
    }

    /// <summary>
    /// Has no Release, so Destroy always frees the TOKEN_USER block. Any SID pointer read from that
    /// block is valid only until then.
    /// </summary>
    public static TokenUserBuffer* TokenUserBuffer_Construct(TokenUserBuffer* p, int size)
    {
        p->m_p = null;
        if (size != 0)
        {
            TokenUserBuffer_Allocate(p, size);
        }
        return p;
    }

    public static void TokenUserBuffer_Destroy(TokenUserBuffer* p)
    {
        TokenUserBuffer_Free(p);
    }

    public static void* TokenUserBuffer_GetPointer(TokenUserBuffer* p)
    {
        return p->m_p;
    }

    public static Win32._TOKEN_USER* TokenUserBuffer_Get(TokenUserBuffer* p)
    {
        return (Win32._TOKEN_USER*)p->m_p;
    }

    /// <summary>
    /// Supports either sized construction or adoption of an existing block, like SidBuffer.
    /// </summary>
    public static SecurityDescriptorBuffer* SecurityDescriptorBuffer_Construct(SecurityDescriptorBuffer* p, int size)
    {
        p->m_p = null;
        if (size != 0)
        {
            SecurityDescriptorBuffer_Allocate(p, size);
        }
        return p;
    }

    public static SecurityDescriptorBuffer* SecurityDescriptorBuffer_Construct(SecurityDescriptorBuffer* p, Win32._SECURITY_DESCRIPTOR* buffer)
    {
        p->m_p = buffer;
        return p;
    }

    public static void SecurityDescriptorBuffer_Destroy(SecurityDescriptorBuffer* p)
    {
        SecurityDescriptorBuffer_Free(p);
    }

    public static Win32._SECURITY_DESCRIPTOR* SecurityDescriptorBuffer_Release(SecurityDescriptorBuffer* p)
    {
        Win32._SECURITY_DESCRIPTOR* buffer = (Win32._SECURITY_DESCRIPTOR*)p->m_p;
        p->m_p = null;
        return buffer;
    }

    public static void* SecurityDescriptorBuffer_GetPointer(SecurityDescriptorBuffer* p)
    {
        return p->m_p;
    }

    /// <summary>
    /// Lets an out parameter, such as the ppSecurityDescriptor of GetSecurityInfo, be written
    /// straight into m_p.
    /// </summary>
    public static Win32._SECURITY_DESCRIPTOR** SecurityDescriptorBuffer_Address(SecurityDescriptorBuffer* p)
    {
        return (Win32._SECURITY_DESCRIPTOR**)p;
    }

    /// <summary>
    /// Overwrites m_p without freeing it, so call it only on an empty buffer. LocalAlloc returns
    /// null when memory runs out.
    /// </summary>
    public static Win32._SID* SidBuffer_Allocate(SidBuffer* p, int size)
    {
        p->m_p = LocalAlloc(LMEM_ZEROINIT, (uint)size);
        return (Win32._SID*)p->m_p;
    }

    public static void SidBuffer_Free(SidBuffer* p)
    {
        // m_p is reset so the struct reads as empty after freeing.
        LocalFree(p->m_p);
        p->m_p = null;
    }

    public static sbyte* CharBuffer_Allocate(CharBuffer* p, int size)
    {
        p->m_p = LocalAlloc(LMEM_ZEROINIT, (uint)size);
        return (sbyte*)p->m_p;
    }

    public static void CharBuffer_Free(CharBuffer* p)
    {
        LocalFree(p->m_p);
        p->m_p = null;
    }

    public static Win32._ACL* AclBuffer_Allocate(AclBuffer* p, int size)
    {
        p->m_p = LocalAlloc(LMEM_ZEROINIT, (uint)size);
        return (Win32._ACL*)p->m_p;
    }

    public static void AclBuffer_Free(AclBuffer* p)
    {
        LocalFree(p->m_p);
        p->m_p = null;
    }

    public static Win32._TOKEN_USER* TokenUserBuffer_Allocate(TokenUserBuffer* p, int size)
    {
        p->m_p = LocalAlloc(LMEM_ZEROINIT, (uint)size);
        return (Win32._TOKEN_USER*)p->m_p;
    }

    public static void TokenUserBuffer_Free(TokenUserBuffer* p)
    {
        LocalFree(p->m_p);
        p->m_p = null;
    }

    public static Win32._SECURITY_DESCRIPTOR* SecurityDescriptorBuffer_Allocate(SecurityDescriptorBuffer* p, int size)
    {
        p->m_p = LocalAlloc(LMEM_ZEROINIT, (uint)size);
        return (Win32._SECURITY_DESCRIPTOR*)p->m_p;
    }

    public static void SecurityDescriptorBuffer_Free(SecurityDescriptorBuffer* p)
    {
        LocalFree(p->m_p);
        p->m_p = null;
    }

    /// <summary>
    /// A LocalAlloc copy of the SID, or null for null.
    /// </summary>
    public static Win32._SID* CopySid(Win32._SID* pSid)
    {
        // A null SID gives null rather than reaching GetLengthSid.
        if (pSid == null)
        {
            return null;
        }
        // Exact byte size of this SID; S-1-5-32-544, with two sub-authorities, takes 16 bytes.
        uint size = GetLengthSid(pSid);
        SidBuffer sid;
        SidBuffer_Construct(&sid, (int)size);
        // The three-argument call binds to the advapi32 CopySid, not to this overload.
        CopySid(size, SidBuffer_GetPointer(&sid), pSid);
        // The caller now owns the block and frees it with LocalFree, as WindowsUser.Clear does.
        return SidBuffer_Release(&sid);
    }

    /// <summary>
    /// A LocalAlloc copy of the ACL's AclSize bytes. A null list stays null.
    /// </summary>
    public static Win32._ACL* CopyAcl(Win32._ACL* pAcl)
    {
        if (pAcl == null)
        {
            return null;
        }
        AclBuffer acl;
        // AclSize covers the whole list in bytes, header and entries, so the copy carries every
        // entry.
        AclBuffer_Construct(&acl, pAcl->AclSize);
        memcpy(AclBuffer_GetPointer(&acl), pAcl, pAcl->AclSize);
        return AclBuffer_Release(&acl);
    }
}
