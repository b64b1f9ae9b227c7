namespace SelveRo.Services;

/// <summary>Puts one SelveRo shortcut on the desktop of a published install.</summary>
public static class DesktopShortcutService
{
    public static void EnsureForPublishedInstall()
    {
        try
        {
            if (!LauncherUpdateService.IsPublishedInstall())
                return;
            var exe = Path.Combine(AppContext.BaseDirectory, "SelveRo.exe");
            var link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SelveRo.lnk");
            if (!File.Exists(exe) || File.Exists(link))
                return;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
            var shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = AppContext.BaseDirectory;
            shortcut.Save();
        }
        catch
        {
            // A missing shortcut never stops the launcher from starting.
        }
    }
}
