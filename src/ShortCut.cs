/*
 * Creates Windows .lnk shortcut files through the shell's COM link object. The wrappers pick the
 * current user's desktop, the all-users desktop, or the configured Start menu programs folder,
 * then pass the target details to CreateIcon, which fills the link and saves it.
 */
using System;
using System.IO;

namespace Updater
{
    public static class ShortCut
    {
        public static void CreateDesktopIcon(string linkName, string programPath, string arguments, string description)
        {
            CreateIcon(Config.Instance.DesktopFolder, linkName, programPath, arguments, description);
        }

        public static void CreateAllUsersDesktopIcon(string linkName, string programPath, string arguments, string description)
        {
            CreateIcon(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), linkName, programPath, arguments, description);
        }

        public static void CreateStartPageIcon(string linkName, string programPath, string arguments, string description)
        {
            CreateIcon(Config.Instance.StartPageFolder, linkName, programPath, arguments, description);
        }

        public static void CreateIcon(string shortcutDirectory, string linkName, string programPath, string arguments, string description)
        {
            // ShellLink is a COM object, and IShellLink is its interface for setting the target
            // details.
            var shellLink = (IShellLink)new ShellLink();

            shellLink.SetDescription(description);
            shellLink.SetPath(programPath);
            // The working directory is the program's own folder.
            shellLink.SetWorkingDirectory(Path.GetDirectoryName(programPath));
            shellLink.SetArguments(arguments);

            // The same COM object also implements IPersistFile, which writes the link to disk.
            var persistFile = (System.Runtime.InteropServices.ComTypes.IPersistFile)shellLink;
            // ".lnk" is added to linkName, so callers pass a name without the extension.
            persistFile.Save(Path.Combine(shortcutDirectory, linkName + ".lnk"), false);
        }
    }
}
