/*
 * Writes sensitive files by creating a uniquely named temporary file beside the target, applying
 * the restricted ACL with Restrict before any bytes go in, flushing to disk, and then moving it
 * over the target. WriteText and SaveXml both end in WriteBytes. On systems other than Windows,
 * Restrict does nothing and the write still happens.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Xml;

namespace SelveRo.Services;

/// <summary>
/// Filesystem writes for credential/profile data, with the current user, SYSTEM, and
/// Administrators as the only access-control entries where NTFS ACLs are available.
/// </summary>
public static class PrivateFiles
{
    public const string PermissionMessage =
        "Windows could not protect your game login profile. Make sure your Ashita "
        + "or Rennetia folder is writable. If you move the all-in-one setup, "
        + "keep its entire folder and local-data together on your Windows drive. "
        + "If this continues, use Help > Copy Diagnostic Report.";

    public static void WriteText(string path, string text)
    {
        WriteBytes(path, Encoding.UTF8.GetBytes(text));
    }

    public static void WriteBytes(string path, byte[] bytes)
    {
        // GetFullPath lets a bare file name resolve against the current directory, so
        // GetDirectoryName does not come back empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".private-" + Guid.NewGuid().ToString("N");
        try
        {
            // The file is created empty first so its ACL is in place before the content ever
            // reaches disk.
            using (File.Create(temp)) { }
            Restrict(temp);
            using (var stream = new FileStream(temp, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            // Replaces any existing target; if anything before this throws, including Restrict,
            // the finally block removes the temporary file.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Serializes into memory first, so a failing save never leaves a half-written target;
    /// CloseOutput false keeps the stream open for ToArray after the writer is disposed, and the
    /// encoding is UTF-8 without a byte order mark.
    /// </summary>
    public static void SaveXml(XmlDocument document, string path)
    {
        using var ms = new MemoryStream();
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            CloseOutput = false,
        };
        using (var writer = XmlWriter.Create(ms, settings))
            document.Save(writer);
        WriteBytes(path, ms.ToArray());
    }

    public static void Restrict(string path)
    {
        if (!File.Exists(path) || !OperatingSystem.IsWindows()) return;
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            SecurityIdentifier user = identity.User
                ?? throw new IOException("Cannot protect the login profile for this Windows account.");
            var security = new FileSecurity();
            // Turns off inheritance and discards inherited rules, so only the three rules added
            // below apply.
            security.SetAccessRuleProtection(true, false);
            SecurityIdentifier[] sids =
            [
                user,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            ];
            foreach (SecurityIdentifier sid in sids)
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    AccessControlType.Allow));
            }
            new FileInfo(path).SetAccessControl(security);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only access and security failures are rewrapped as an IOException carrying
            // PermissionMessage; other exceptions pass through unchanged.
            throw new IOException(PermissionMessage, ex);
        }
    }
}
