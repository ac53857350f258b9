/*
 * Holds a native ACL copy and presents its entries as a collection of AccessEntry values, each
 * read on demand. Changes go through SetEntry, which builds a merged ACL, swaps it in with Assign
 * and then calls Commit. Commit hands the list to OnAclChange so the owner can write it back.
 * Between BeginUpdate and EndUpdate, Commit is suppressed, and EndUpdate issues a single Commit at
 * the end.
 */
using System.Collections;
using System;
using System.Runtime.InteropServices;

namespace bralavo {
	public abstract partial class AccessList : ICloneable, ICollection 
    {
        /// <summary>
        /// Set by the object that created the list. While it is null, Commit does nothing.
        /// </summary>
        internal AclChangeHandler OnAclChange;
		internal unsafe Win32 ._ACL* m_pAcl;
		internal bool isDacl;
		internal bool batch;
		internal bool inhFromParent;
		internal AccessEntry []aces;
		public abstract object Clone();
		
        internal unsafe AccessList(Win32 ._ACL* pAcl, [MarshalAs(UnmanagedType.U1)] bool bDacl) 
        {
			m_pAcl = null;
			isDacl = bDacl;
			batch = false;
			inhFromParent = false;
			Assign(pAcl);
		}
		/// <summary>
		/// The previous pointer is released with LocalFree and replaced by the result of CopyAcl.
		/// The inherited flag is then recomputed for the new contents.
		/// </summary>
		internal unsafe void Assign(Win32 ._ACL * pAcl ) 
        {
			if(m_pAcl != null ) {
				Module.LocalFree(m_pAcl);
			}
			m_pAcl = Module.CopyAcl(pAcl);
			CheckInheritance();
		}
		internal void Commit() 
        {
			if(!batch && OnAclChange != null ) {
				OnAclChange(this);
			}
		}
		internal virtual unsafe void RemoveAt(int index ) 
        {
			// Deletes in place without calling Commit, so the change is written back only by a
			// later Commit.
			if(m_pAcl == null || index < 0 || index >= Count ) {
				throw new ArgumentOutOfRangeException("index");
			}
			Module.DeleteAce(m_pAcl,(uint) index);
		}
		public void BeginUpdate() {
			batch = true;
		}
		public void EndUpdate() {
			batch = false;
			Commit();
		}
		public virtual IEnumerator GetEnumerator() 
        {
            int count = this.Count;
            // The enumerator walks this snapshot array, so later edits to the ACL are not seen by
            // an enumeration already started.
            aces = new AccessEntry[count];
            for (int i = 0; i < count; i++)
            {
                aces[i] = this[i];
            }
            return aces.GetEnumerator();
        }
		public virtual void CopyTo(Array array ,int index ) 
        {
			int size = Count;
			if(array == null ) {
				throw new ArgumentNullException("array");
			}
			if((array.Length - index) < size ) {
				throw new ArgumentException(
					"Not enough space in destination array to perform Copy");
			}
			if(array.Rank != 1 ) {
				throw new ArgumentException(
					"Cannot Copy into multidimensional array.");
			}
			if(index < 0 ) {
				throw new ArgumentOutOfRangeException("index");
			}
			for(int i = 0 ; i < size ; i++ ) {
				array.SetValue(this[ i ] , i + index );
			}
		}
		public virtual unsafe bool IsNull { [return: MarshalAs(UnmanagedType.U1)] get { return ( m_pAcl == null ) ; } }
		public virtual bool IsSynchronized {[return: MarshalAs(UnmanagedType.U1)] get { return false;} }
		public virtual object SyncRoot {get {throw new NotImplementedException();} }
		public virtual bool InheritFromParent {[return: MarshalAs(UnmanagedType.U1)] get { return inhFromParent;}}
		/// <summary>
		/// A null ACL and an allocated ACL with no entries are different states. Empty is true only
		/// for the second.
		/// </summary>
		public virtual unsafe bool Empty { [return: MarshalAs(UnmanagedType.U1)] get { return ( m_pAcl != null && Count == 0 );}}
		public virtual unsafe void Clear() 
        {
			// Afterwards Count is 0 and IsNull is true, and Commit passes the null ACL pointer to
			// the change handler.
			Module.LocalFree(m_pAcl);
			m_pAcl = null;
			inhFromParent = false;
			Commit();
		}
		public virtual unsafe int Count { get { return ( m_pAcl == null ) ? 0 : m_pAcl->AceCount; } }
		public virtual unsafe AccessEntry this[int index ] 
        {
			get {
				void* ace = null;
				if(index < 0 || index >= Count ) {
					throw new ArgumentOutOfRangeException("index");
				}
				Module.GetAce(m_pAcl,(uint) index,&ace);
				// Each call builds a new AccessEntry from the ACE's header, mask and inline SID.
				// Nothing is cached.
				return new AccessEntry((Win32 ._ACCESS_ALLOWED_ACE*) ace);
			}
		}
		internal void CheckInheritance() 
        {
			inhFromParent = false;
			for(int i = 0 ; i < Count ; i++ ) {
				if(this[ i ].IsInherited ) {
					inhFromParent = true;
				}
			}
		}
		/// <summary>
		/// Merges one entry into the list by SetEntriesInAclA's rule for mode, then commits.
		/// </summary>
		internal unsafe void SetEntry(WindowsUser trustee , AccessRights rights , AceInheritanceFlags inheritance , int mode ) 
        {
			Win32 ._EXPLICIT_ACCESS_A ea = new Win32 ._EXPLICIT_ACCESS_A();
			ea.grfAccessPermissions = (uint) rights;
			ea.grfAccessMode = mode;
			ea.grfInheritance = (uint) inheritance;
			Module.BuildTrusteeWithSidA(&ea.Trustee,trustee.m_pSid);
			AclBuffer newAcl;
			Module.AclBuffer_Construct(&newAcl,0);
			try {
				// SetEntriesInAclA merges one explicit-access record into the current ACL. The new
				// ACL lands in newAcl, and Assign copies it before the finally block destroys that
				// buffer.
				uint rslt = Module.SetEntriesInAclA(1,&ea,m_pAcl,Module.AclBuffer_Address(&newAcl));
				if(rslt != 0 ) {
					throw new System.ComponentModel.Win32Exception((int)rslt);
				}
				Assign(Module.AclBuffer_Get(&newAcl));
			}
			finally {
				Module.AclBuffer_Destroy(&newAcl);
			}
			Commit();
		}
	}//class
}//namespace
