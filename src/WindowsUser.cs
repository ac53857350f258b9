/*
 * Wraps one Windows security identifier (SID) held in unmanaged memory, together with an account
 * name and domain that are looked up lazily. Constructors obtain the SID from a token pointer, a
 * SID string, an account name with an optional system, an identifier authority plus
 * sub-authorities, or an existing SID pointer. The pointer form copies the SID through
 * Module.CopySid into a LocalAlloc block, and Clear later releases that block with LocalFree. The
 * name properties fill their cached strings on first use through GetSidInfo, while equality, the
 * operators and hashing compare by SID. WellKnownIdentities builds a fixed set of common SIDs
 * once, in its static constructor.
 */
using System;
using System.ComponentModel;

namespace bralavo
{
    public unsafe partial class WindowsUser : ICloneable
    {
        private const int SidTypeInvalid = 7;

        /// <summary>
        /// Owned copy of the SID. Null marks an object that represents no valid user, and the name
        /// properties reject such an object.
        /// </summary>
        internal unsafe Win32._SID* m_pSid;
        /// <summary>
        /// Cached lookup results, like the next two fields. Null means the value has not been
        /// fetched yet, so the properties call GetSidInfo.
        /// </summary>
        internal string m_strDomain;
        internal string m_strAccountName;
        internal string m_strSystem;
        /// <summary>
        /// Set to SidTypeInvalid by the pointer constructor and by Clear.
        /// </summary>
        internal int m_snu;

        unsafe public WindowsUser(IntPtr token)
        {
            m_pSid = null;
            Load(token.ToPointer());
        }

        unsafe public WindowsUser(string accountName, string system)
        {
            m_pSid = null;
            Load(accountName, system);
        }

        unsafe public WindowsUser(string accountName)
        {
            m_pSid = null;
            // A string starting with S-1- is first tried as a SID string, for example
            // S-1-5-32-544. If that Load throws Win32Exception, the text is looked up as an
            // account name instead.
            if (accountName.StartsWith("S-1-"))
            {
                try
                {
                    Load(accountName);
                    // Skips the name lookup once the SID string has parsed.
                    return;
                }
                catch (Win32Exception)
                {}
            }
            // Reached for plain names and for S-1- strings that failed to parse.
            Load(accountName, null);
        }

        /// <summary>
        /// Builds a SID from an authority and two leading sub-authorities, which is the form the
        /// built-in group entries below use.
        /// </summary>
        internal unsafe WindowsUser(Win32._SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int subAuthority1, int subAuthority2)
        {
            int[] subAuthorities;
            m_pSid = null;
            // A new int array is already zeroed, so sub-authorities beyond the first two stay 0.
            subAuthorities = new int[Win32.SID_MAX_SUB_AUTHORITIES];
            subAuthorities[0] = subAuthority1;
            subAuthorities[1] = subAuthority2;
            Load(sidIdentifierAuthority, subAuthorities);
        }

        /// <summary>
        /// Single sub-authority form; the other array slots stay 0.
        /// </summary>
        internal unsafe WindowsUser(Win32._SID_IDENTIFIER_AUTHORITY* sidIdentifierAuthority, int subAuthority1)
        {
            int[] subAuthorities;
            m_pSid = null;
            subAuthorities = new int[Win32.SID_MAX_SUB_AUTHORITIES];
            subAuthorities[0] = subAuthority1;
            Load(sidIdentifierAuthority, subAuthorities);
        }

        /// <summary>
        /// Copies the SID rather than taking it over, so the caller keeps ownership of pSid.
        /// </summary>
        internal unsafe WindowsUser(Win32._SID* pSid)
        {
            m_pSid = null;
            m_snu = SidTypeInvalid;
            Copy(pSid);
        }

        internal unsafe bool Copy(Win32._SID* pSid)
        {
            // Module.CopySid returns null for a null pSid. The object then holds no SID and Copy
            // returns false.
            this.m_pSid = Module.CopySid(pSid);
            return m_pSid != null;
        }

        internal unsafe void Clear()
        {
            // The block is released with LocalFree, matching the LocalAlloc in Module.CopySid. The
            // cached names are reset below so a later lookup cannot report the old account.
            Module.LocalFree(m_pSid);
            m_pSid = null;
            m_strDomain = null;
            m_strAccountName = null;
            m_strSystem = null;
            m_snu = SidTypeInvalid;
        }

        unsafe public virtual object Clone()
        {
            // The clone gets its own copy of the SID. Cached names are not carried over and are
            // looked up again on first use.
            return new WindowsUser(m_pSid);
        }

        /// <summary>
        /// Shared SID instances for common principals, each built from the authority and
        /// sub-authority values in the static constructor.
        /// </summary>
        public class WellKnownIdentities
        {
            public static WindowsUser Null;
            public static WindowsUser World;
            public static WindowsUser Local;
            public static WindowsUser CreatorOwner;
            public static WindowsUser CreatorGroup;
            public static WindowsUser CreatorOwnerServer;
            public static WindowsUser CreatorGroupServer;
            public static WindowsUser Dialup;
            public static WindowsUser Network;
            public static WindowsUser Batch;
            public static WindowsUser Interactive;
            public static WindowsUser Service;
            public static WindowsUser AnonymousLogon;
            public static WindowsUser Proxy;
            public static WindowsUser ServerLogon;
            public static WindowsUser Self;
            public static WindowsUser AuthenticatedUser;
            public static WindowsUser RestrictedCode;
            public static WindowsUser TerminalServer;
            public static WindowsUser System;
            public static WindowsUser Admins;
            public static WindowsUser Users;
            public static WindowsUser Guests;
            public static WindowsUser PowerUsers;
            public static WindowsUser AccountOps;
            public static WindowsUser SystemOps;
            public static WindowsUser PrintOps;
            public static WindowsUser BackupOps;
            public static WindowsUser Replicator;
            public static WindowsUser RasServers;
            public static WindowsUser PreW2KAccess;

            /// <summary>
            /// Builds each SID once; auth[n] is the identifier authority n, 5 being NT.
            /// </summary>
            static WellKnownIdentities()
            {
                Win32._SID_IDENTIFIER_AUTHORITY* auth = stackalloc Win32._SID_IDENTIFIER_AUTHORITY[6];
                for (byte i = 0; i < 6; i++)
                {
                    // The authority is a 6-byte big-endian value, so byte 5 is the low byte and
                    // setting it to i gives authority i.
                    auth[i].Value[5] = i;
                }
                // Each entry is an authority followed by relative values; Null is S-1-0-0 and
                // World is S-1-1-0.
                Null = new WindowsUser(&auth[0], 0);
                World = new WindowsUser(&auth[1], 0);
                Local = new WindowsUser(&auth[2], 0);
                CreatorOwner = new WindowsUser(&auth[3], 0);
                CreatorGroup = new WindowsUser(&auth[3], 1);
                CreatorOwnerServer = new WindowsUser(&auth[3], 2);
                CreatorGroupServer = new WindowsUser(&auth[3], 3);
                Dialup = new WindowsUser(&auth[5], 1);
                Network = new WindowsUser(&auth[5], 2);
                Batch = new WindowsUser(&auth[5], 3);
                Interactive = new WindowsUser(&auth[5], 4);
                Service = new WindowsUser(&auth[5], 6);
                AnonymousLogon = new WindowsUser(&auth[5], 7);
                Proxy = new WindowsUser(&auth[5], 8);
                ServerLogon = new WindowsUser(&auth[5], 9);
                Self = new WindowsUser(&auth[5], 10);
                AuthenticatedUser = new WindowsUser(&auth[5], 11);
                RestrictedCode = new WindowsUser(&auth[5], 12);
                TerminalServer = new WindowsUser(&auth[5], 13);
                // Authority 5 with the single value 18, which is S-1-5-18.
                System = new WindowsUser(&auth[5], 18);
                // Built-in groups use 32 followed by a relative ID. Admins is S-1-5-32-544, and
                // the next ten entries step the ID by one up to 554.
                Admins = new WindowsUser(&auth[5], 32, 544);
                Users = new WindowsUser(&auth[5], 32, 545);
                Guests = new WindowsUser(&auth[5], 32, 546);
                PowerUsers = new WindowsUser(&auth[5], 32, 547);
                AccountOps = new WindowsUser(&auth[5], 32, 548);
                SystemOps = new WindowsUser(&auth[5], 32, 549);
                PrintOps = new WindowsUser(&auth[5], 32, 550);
                BackupOps = new WindowsUser(&auth[5], 32, 551);
                Replicator = new WindowsUser(&auth[5], 32, 552);
                RasServers = new WindowsUser(&auth[5], 32, 553);
                PreW2KAccess = new WindowsUser(&auth[5], 32, 554);
            }
        }

        public unsafe string AccountName
        {
            get
            {
                // Nothing is looked up without a SID, so each name property first throws
                // NotSupportedException when m_pSid is null.
                if (m_pSid == null)
                {
                    throw new NotSupportedException("Object does not represent a valid user");
                }
                if (m_strAccountName == null)
                {
                    GetSidInfo();
                }
                return m_strAccountName;
            }
        }

        public unsafe string Domain
        {
            get
            {
                if (m_pSid == null)
                {
                    throw new NotSupportedException("Object does not represent a valid user");
                }
                if (m_strDomain == null)
                {
                    GetSidInfo();
                }
                return m_strDomain;
            }
        }

        public unsafe string FullName
        {
            get
            {
                if (m_pSid == null)
                {
                    throw new NotSupportedException("Object does not represent a valid user");
                }
                if (m_strAccountName == null)
                {
                    GetSidInfo();
                }
                // The name is returned unchanged when the domain is empty or the name already begins
                // with the domain and a backslash. Otherwise the domain is prefixed. For example,
                // domain "CORP" and name "alice" give "CORP\alice".
                if (m_strDomain.Length == 0 || m_strAccountName.StartsWith(m_strDomain + "\\"))
                {
                    return m_strAccountName;
                }
                return m_strDomain + "\\" + m_strAccountName;
            }
        }

        public override unsafe bool Equals(object value)
        {
            // The exact-type check means an instance of a subclass never equals a WindowsUser.
            // EqualSid compares the SID bytes, so two objects are equal when their SIDs match,
            // however each was built.
            return value != null && value.GetType() == typeof(WindowsUser) && 1 == Module.EqualSid(m_pSid, (value as WindowsUser).m_pSid);
        }

        public static bool operator ==(WindowsUser user1, WindowsUser user2)
        {
            // Casting to object avoids calling this operator recursively. Two nulls are equal, and
            // null never equals an instance.
            if ((object)user1 == null)
            {
                return (object)user2 == null;
            }
            // A null user2 goes to Equals, which returns false.
            return user1.Equals(user2);
        }

        public static bool operator !=(WindowsUser user1, WindowsUser user2)
        {
            return !(user1 == user2);
        }

        public override int GetHashCode()
        {
            // The hash is taken from the string that ToString returns, so it agrees with the
            // SID-based Equals as long as equal SIDs produce equal strings.
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return SidString;
        }
    }
}
