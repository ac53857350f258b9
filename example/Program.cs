using System;
using bralavo;

// Usage: FILE ACCOUNT. Prints FILE's permission entries, grants ACCOUNT read access and prints
// the entries again as a new SecuredObject of FILE reads them back.
class Program
{
    static void Print(string file)
    {
        var perms = new SecuredObject(file, SecuredObjectType.FileObject).Permissions;
        Console.WriteLine(perms.IsNull ? file + ": no list" : file + ":");
        foreach (AccessEntry entry in perms)
        {
            Console.WriteLine("  {0} {1} {2}{3}", entry.Trustee.FullName, entry.Type, entry.Rights,
                entry.IsInherited ? " (inherited)" : "");
        }
    }

    static void Main(string[] args)
    {
        Print(args[0]);
        new SecuredObject(args[0], SecuredObjectType.FileObject).Permissions
            .GrantAccess(new WindowsUser(args[1]), AccessRights.FileRead, 0);
        Print(args[0]);
    }
}
