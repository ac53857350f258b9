/*
 * Gives a WindowsUser its SID in native memory from one of four sources: a SID string, an
 * authority with sub-authorities, an account name, or an access token. It also resolves names from
 * that SID. Each routine constructs the Module buffer wrappers it needs, makes the native calls
 * inside try and destroys the wrappers in finally, so cleanup runs whether or not a Win32Exception
 * is thrown. A finished SID is taken out with SidBuffer_Release before that cleanup. The lookups
 * use a size-first pattern: a call with null buffers reports the sizes, CheckSizeCall rejects any
 * other failure, and a second call fills the allocated buffers.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace bralavo
{
    /// <summary>
    /// The part of WindowsUser that loads a SID and its names through advapi32.
    /// </summary>
    public unsafe partial class WindowsUser
    {
        /// <summary>
        /// Checks the first call of a size-first pair: it may fail only for want of a buffer.
        /// </summary>
        private static void CheckSizeCall(int result)
        {
            // A zero result with ERROR_INSUFFICIENT_BUFFER is the expected answer to a sizing
            // call, and a non-zero result also passes. Any other error becomes a Win32Exception,
            // whose parameterless constructor takes the last Win32 error code.
            if (result == 0 && Marshal.GetLastWin32Error() != Win32.ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception();
            }
        }

        /// <summary>
        /// Loads a string SID such as "S-1-5-32-544". Malformed text throws Win32Exception.
        /// </summary>
        internal unsafe void Load(string sidString)
        {
            MString str;
            SidBuffer sid;
            Module.MString_Construct(&str, sidString);
            Module.SidBuffer_Construct(&sid, 0);
            try
            {
                // ConvertStringSidToSidA allocates the SID itself and stores its address in the
                // buffer's slot, which is why the buffer is constructed with size 0.
                if (Module.ConvertStringSidToSidA(Module.MString_ToPointer(&str), (void**)Module.SidBuffer_Address(&sid)) == 0)
                {
                    throw new Win32Exception();
                }
                // The SID pointer is taken with SidBuffer_Release before the finally block runs
                // SidBuffer_Destroy.
                m_pSid = Module.SidBuffer_Release(&sid);
            }
            finally
            {
                Module.SidBuffer_Destroy(&sid);
                Module.MString_Destroy(&str);
            }
        }

        /// <summary>
        /// Builds the SID from its authority and the sub-authorities up to the last non-zero one,
        /// and at least one.
        /// </summary>
        internal unsafe void Load(Win32._SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int[] subAuthorities)
        {
            // Trailing zeros are dropped, but the first entry always counts. For example, {32,
            // 544, 0, ...} gives count 2, and an all-zero array gives count 1, so the SID keeps
            // one zero sub-authority.
            byte count = 1;
            for (int i = 1; i < subAuthorities.Length; i++)
            {
                if (subAuthorities[i] != 0)
                {
                    count = (byte)(i + 1);
                }
            }
            SidBuffer sid;
            // GetSidLengthRequired gives the byte size for count sub-authorities and InitializeSid
            // writes the header. Each sub-authority is then set through the pointer
            // GetSidSubAuthority returns.
            Module.SidBuffer_Construct(&sid, (int)Module.GetSidLengthRequired(count));
            Module.InitializeSid(Module.SidBuffer_GetPointer(&sid), sidIdentifierAuthority, count);
            for (uint i = 0; i < count; i++)
            {
                *Module.GetSidSubAuthority(Module.SidBuffer_GetPointer(&sid), i) = (uint)subAuthorities[i];
            }
            m_pSid = Module.SidBuffer_Release(&sid);
        }

        /// <summary>
        /// Looks the account up on system (null: this machine). The name is kept as given.
        /// </summary>
        internal unsafe void Load(string accountName, string system)
        {
            MString name, sys;
            SidBuffer sid;
            CharBuffer domain;
            uint cbSid = 0, cchDomain = 0;
            int snu;
            Module.MString_Construct(&name, accountName);
            Module.MString_Construct(&sys, system);
            Module.SidBuffer_Construct(&sid, 0);
            Module.CharBuffer_Construct(&domain, 0);
            try
            {
                // This first call, with null SID and domain buffers, only fills cbSid and
                // cchDomain. The buffers are allocated from those sizes, and the second call
                // passes the same counters back.
                CheckSizeCall(Module.LookupAccountNameA(Module.MString_ToPointer(&sys), Module.MString_ToPointer(&name), null, &cbSid, null, &cchDomain, &snu));
                Module.SidBuffer_Allocate(&sid, (int)cbSid);
                Module.CharBuffer_Allocate(&domain, (int)cchDomain);
                if (Module.LookupAccountNameA(Module.MString_ToPointer(&sys), Module.MString_ToPointer(&name), Module.SidBuffer_GetPointer(&sid), &cbSid, Module.CharBuffer_Get(&domain), &cchDomain, &snu) == 0)
                {
                    throw new Win32Exception();
                }
                m_pSid = Module.SidBuffer_Release(&sid);
                // The domain is read from the filled buffer, while the account name keeps the
                // caller's spelling, such as a host-qualified name, rather than the name Windows
                // resolves.
                m_strDomain = new string(Module.CharBuffer_Get(&domain));
                m_strAccountName = accountName;
                m_strSystem = system;
                // snu receives the SID_NAME_USE kind of the account as reported by
                // LookupAccountNameA.
                m_snu = snu;
            }
            finally
            {
                Module.CharBuffer_Destroy(&domain);
                Module.SidBuffer_Destroy(&sid);
                Module.MString_Destroy(&sys);
                Module.MString_Destroy(&name);
            }
        }

        /// <summary>
        /// Copies the SID of the token's user.
        /// </summary>
        internal unsafe void Load(void* token)
        {
            uint size = 0;
            TokenUserBuffer user;
            Module.TokenUserBuffer_Construct(&user, 0);
            try
            {
                CheckSizeCall(Module.GetTokenInformation(token, Win32.TokenUser, null, 0, &size));
                Module.TokenUserBuffer_Allocate(&user, (int)size);
                if (Module.GetTokenInformation(token, Win32.TokenUser, Module.TokenUserBuffer_GetPointer(&user), size, &size) == 0)
                {
                    throw new Win32Exception();
                }
                // The SID lies inside the TOKEN_USER buffer that the finally block destroys, so it
                // is handed to Copy while that buffer still exists.
                Copy(Module.TokenUserBuffer_Get(&user)->User.Sid);
            }
            finally
            {
                Module.TokenUserBuffer_Destroy(&user);
            }
        }

        /// <summary>
        /// Fills the account name, domain and SID_NAME_USE from the SID, looked up on m_strSystem.
        /// </summary>
        internal unsafe void GetSidInfo()
        {
            MString sys;
            CharBuffer name, domain;
            uint cchName = 0, cchDomain = 0;
            int snu;
            // m_strSystem may be null, meaning this machine, so names are resolved on the same
            // system the account was looked up on.
            Module.MString_Construct(&sys, m_strSystem);
            Module.CharBuffer_Construct(&name, 0);
            Module.CharBuffer_Construct(&domain, 0);
            try
            {
                CheckSizeCall(Module.LookupAccountSidA(Module.MString_ToPointer(&sys), m_pSid, null, &cchName, null, &cchDomain, &snu));
                Module.CharBuffer_Allocate(&name, (int)cchName);
                Module.CharBuffer_Allocate(&domain, (int)cchDomain);
                if (Module.LookupAccountSidA(Module.MString_ToPointer(&sys), m_pSid, Module.CharBuffer_Get(&name), &cchName, Module.CharBuffer_Get(&domain), &cchDomain, &snu) == 0)
                {
                    throw new Win32Exception();
                }
                // This overwrites any account name kept from Load(accountName, system) with the
                // name Windows resolves for the SID.
                m_strAccountName = new string(Module.CharBuffer_Get(&name));
                m_strDomain = new string(Module.CharBuffer_Get(&domain));
                m_snu = snu;
            }
            finally
            {
                Module.CharBuffer_Destroy(&domain);
                Module.CharBuffer_Destroy(&name);
                Module.MString_Destroy(&sys);
            }
        }

        internal unsafe string SidString
        {
            get
            {
                CharBuffer str;
                Module.CharBuffer_Construct(&str, 0);
                try
                {
                    // ConvertSidToStringSidA allocates the text itself and stores its address in
                    // the buffer's slot. new string copies it out before the finally block
                    // destroys the buffer.
                    if (Module.ConvertSidToStringSidA(m_pSid, Module.CharBuffer_Address(&str)) == 0)
                    {
                        throw new Win32Exception();
                    }
                    return new string(Module.CharBuffer_Get(&str));
                }
                finally
                {
                    Module.CharBuffer_Destroy(&str);
                }
            }
        }
    }
}
