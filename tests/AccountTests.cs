/*
 * Checks WindowsUser against the live accounts of the test machine, which needs local accounts
 * named daemon and adm. The tests cover SID strings and the well-known identities, equality and
 * hashing, names looked up locally and through the current process token, and the native codes of
 * failed lookups.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using bralavo;
using Xunit;

public class AccountTests
{
    /// <summary>
    /// Local accounts report the machine name as their domain, compared here in upper case.
    /// </summary>
    static readonly string Host = Dns.GetHostName().ToUpperInvariant();

    [DllImport("kernel32.dll")]
    static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll")]
    static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [Fact]
    public void StringSidsAndWellKnownIdentities()
    {
        var admins = new WindowsUser("S-1-5-32-544");
        Assert.Equal("S-1-5-32-544", admins.ToString());
        Assert.True(admins == WindowsUser.WellKnownIdentities.Admins);
        Assert.True(admins.Equals(WindowsUser.WellKnownIdentities.Admins));
        Assert.Equal(admins.GetHashCode(), WindowsUser.WellKnownIdentities.Admins.GetHashCode());
        Assert.True(admins != WindowsUser.WellKnownIdentities.Users);
        Assert.Equal("S-1-1-0", WindowsUser.WellKnownIdentities.World.ToString());
        Assert.Equal("S-1-5-18", WindowsUser.WellKnownIdentities.System.ToString());
        Assert.Equal("S-1-0-0", WindowsUser.WellKnownIdentities.Null.ToString());
        Assert.Equal(admins, admins.Clone());
    }

    [Fact]
    public void UsersAndGroupsOfThisMachine()
    {
        var daemon = new WindowsUser("daemon");
        Assert.Equal("daemon", daemon.AccountName);
        Assert.Equal(Host, daemon.Domain);
        Assert.Equal(Host + "\\daemon", daemon.FullName);
        // A name qualified with the host resolves to the same account as the bare name.
        Assert.Equal(daemon, new WindowsUser(Host + "\\daemon"));
        var group = new WindowsUser("adm");
        Assert.NotEqual(daemon, group);
        // ToString gives the SID string, which resolves back to the same group.
        Assert.Equal("adm", new WindowsUser(group.ToString()).AccountName);
    }

    [Fact]
    public void WellKnownNames()
    {
        Assert.Equal("Everyone", new WindowsUser("S-1-1-0").AccountName);
        Assert.Equal("BUILTIN\\Administrators", WindowsUser.WellKnownIdentities.Admins.FullName);
        Assert.Equal(WindowsUser.WellKnownIdentities.System, new WindowsUser("NT AUTHORITY\\SYSTEM"));
    }

    [Fact]
    public void UserOfTheProcessToken()
    {
        Assert.True(OpenProcessToken(GetCurrentProcess(), 0x8, out IntPtr token));
        // The token's user must equal the account looked up by the current user name.
        Assert.Equal(new WindowsUser(Environment.UserName), new WindowsUser(token));
    }

    [Fact]
    public void FailedLookupsThrowTheirCodes()
    {
        Assert.Equal(1332, Assert.Throws<Win32Exception>(() => new WindowsUser("no-such-account")).NativeErrorCode);
        // Naming a system called elsewhere fails with a different code than an unknown account.
        Assert.Equal(1722, Assert.Throws<Win32Exception>(() => new WindowsUser("daemon", "elsewhere")).NativeErrorCode);
        // A well-formed SID that maps to no account fails with the same code as an unknown name.
        Assert.Equal(1332, Assert.Throws<Win32Exception>(() => new WindowsUser("S-1-5-21-1-2-3-4").AccountName).NativeErrorCode);
        // Text that is no SID is looked up as a name.
        Assert.Equal(1332, Assert.Throws<Win32Exception>(() => new WindowsUser("S-1-5-x")).NativeErrorCode);
    }
}
