/*
 * Writes permission lists, audit lists and a group onto a temporary file, then reads them back
 * through new SecuredObject instances, so each check sees what reached the file rather than a list
 * held in memory. xUnit builds a new instance per test, so every test gets its own file, deleted
 * in Dispose. Dump flattens a list into entry type, account, rights and inheritance flags in hex.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using bralavo;
using Xunit;

public class SecuredObjectTests : IDisposable
{
    readonly string file = Path.GetTempFileName();
    static readonly WindowsUser Daemon = new WindowsUser("daemon"), Bin = new WindowsUser("bin");
    static readonly WindowsUser World = WindowsUser.WellKnownIdentities.World;

    [DllImport("advapi32.dll")]
    static extern uint GetNamedSecurityInfoA(string name, int type, uint info, IntPtr owner, out IntPtr group, IntPtr dacl, IntPtr sacl, out IntPtr sd);
    [DllImport("advapi32.dll")]
    static extern bool ConvertSidToStringSidA(IntPtr sid, out IntPtr text);

    public void Dispose() => File.Delete(file);

    SecuredObject Fresh() => new SecuredObject(file, SecuredObjectType.FileObject);

    static string Dump(AccessList list) => string.Join("; ", list.Cast<AccessEntry>().Select(e =>
        $"{e.Type} {e.Trustee.AccountName} {(uint)e.Rights:X} {(byte)e.Inheritance:X}"));

    [Fact]
    public void PermissionsAreWrittenBackInWindowsOrder()
    {
        Assert.True(Fresh().Permissions.IsNull);
        var perms = Fresh().Permissions;
        perms.GrantAccess(Daemon, AccessRights.FileRead, 0);
        perms.GrantAccess(Bin, AccessRights.FileWrite, 0);
        perms.GrantAccess(World, AccessRights.FileRead, AceInheritanceFlags.Inherited);
        perms.DenyAccess(World, AccessRights.Delete, 0);
        perms.GrantAccess(Daemon, AccessRights.WriteDac, 0);
        perms.SetAccess(Bin, AccessRights.FileRead, 0);
        // Denied entries come first, then explicit allowed ones, then inherited ones. Daemon's
        // second grant merges WriteDac 0x40000 into FileRead 0x120089, giving 0x160089. SetAccess
        // replaces bin's FileWrite with 0x120089, and Everyone's inherited entry carries flag
        // 0x10.
        const string expected = "AccessDenied Everyone 10000 0; AccessAllowed daemon 160089 0; "
            + "AccessAllowed bin 120089 0; AccessAllowed Everyone 120089 10";
        Assert.Equal(expected, Dump(Fresh().Permissions));
        Assert.True(Fresh().Permissions.InheritFromParent);
        Assert.Equal(expected, Dump(((SecuredObject)Fresh().Clone()).Permissions));
        using (var stream = File.OpenRead(file))
            Assert.Equal(expected, Dump(new SecuredObject(stream.SafeFileHandle.DangerousGetHandle(), SecuredObjectType.FileObject).Permissions));
        // The list holds four entries, so index 4 is past the end.
        Assert.Throws<ArgumentOutOfRangeException>(() => perms[4]);
    }

    [Fact]
    public void BatchesClearsAndClones()
    {
        var perms = Fresh().Permissions;
        perms.BeginUpdate();
        perms.GrantAccess(Daemon, AccessRights.FileRead, 0);
        // Between BeginUpdate and EndUpdate, changes stay in memory, and the file still has no
        // list until EndUpdate writes it.
        Assert.True(Fresh().Permissions.IsNull);
        perms.EndUpdate();
        Assert.Single(Fresh().Permissions);

        var clone = (PermissionsList)perms.Clone();
        clone.GrantAccess(Bin, AccessRights.FileRead, 0);
        Assert.Single(perms);
        // The clone's grant reaches neither the original list nor the file.
        Assert.Single(Fresh().Permissions);

        perms.Clear();
        Assert.True(Fresh().Permissions.IsNull);
    }

    [Fact]
    public void AuditEntriesCarryTheirFlags()
    {
        var audit = Fresh().Auditing;
        audit.SetAuditSuccess(World, AccessRights.FileWrite, 0);
        audit.SetAuditFailure(World, AccessRights.Delete, 0);
        // FileWrite reads back as 0x120116, and the success and failure modes show as flags 0x40
        // and 0x80.
        Assert.Equal("SystemAudit Everyone 120116 40; SystemAudit Everyone 10000 80", Dump(Fresh().Auditing));
    }

    [Fact]
    public void GroupIsWrittenToTheObject()
    {
        var group = new WindowsUser("adm");
        Fresh().Group = group;
        // The arguments 1 and 2 are Win32.SE_FILE_OBJECT and GROUP_SECURITY_INFORMATION, and a
        // return of 0 means success.
        Assert.Equal(0u, GetNamedSecurityInfoA(file, 1, 2, IntPtr.Zero, out IntPtr sid, IntPtr.Zero, IntPtr.Zero, out _));
        Assert.True(ConvertSidToStringSidA(sid, out IntPtr text));
        Assert.Equal(group.ToString(), Marshal.PtrToStringAnsi(text));
    }

    [Fact]
    public void MissingFileThrows()
    {
        var missing = new SecuredObject(file + ".missing", SecuredObjectType.FileObject);
        // Construction succeeds; the missing file fails only when Permissions is read.
        Assert.Equal(2, Assert.Throws<Win32Exception>(() => missing.Permissions).NativeErrorCode);
    }
}
