/*
 * Installs the launcher per user and removes it again. Install copies the running executable and
 * its settings file into the install folder, makes desktop and Start menu shortcuts, and writes an
 * uninstall entry under the current user's registry hive. Desktop shortcuts are also made per
 * customer, each passing its ID as the argument. Uninstall clears shortcuts, the registry entry,
 * the version folders and the state file. Each of those steps swallows its own failure so the next
 * still runs. ScheduleFolderRemoval then deletes the whole root folder from a separate process
 * after this one exits. Shortcuts are written through the Windows Shell link COM object declared
 * at the bottom.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace CydaVan
{
    /// <summary>Installs the launcher per-user (no admin rights needed) and handles uninstall.</summary>
    internal static partial class SelfInstaller
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TelleTroDesktop";
        private const string ShortcutName = "TelleTro Desktop.lnk";

        private static string DesktopShortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName); }
        }

        private static string StartMenuShortcut
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName); }
        }

        public static string RunningExe
        {
            // Full path of the executable of the current process, whether that is the installed
            // copy or one started from elsewhere.
            get { return Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>A desktop shortcut that always starts TelleTro for one specific customer ID.</summary>
        private static string CustomerShortcut(string customerId)
        {
            // The ID appears in the file name, so each ID has one fixed shortcut path; Uninstall
            // finds these with the "TelleTro Desktop (*).lnk" pattern.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                "TelleTro Desktop (" + customerId + ").lnk");
        }

        public static void CreateCustomerShortcut(string customerId)
        {
            // Does nothing for an ID CustomerIds rejects or when there is no installed launcher
            // for the shortcut to point to.
            if (!CustomerIds.IsValid(customerId) || !File.Exists(LauncherPaths.InstalledExe))
            {
                return;
            }
            string shortcut = CustomerShortcut(customerId);
            // An existing shortcut is left as is, so repeat calls for the same ID are no-ops.
            if (File.Exists(shortcut))
            {
                return;
            }
            CreateShortcut(shortcut, LauncherPaths.InstalledExe, customerId, "TelleTro Desktop (" + customerId + ")");
        }

        /// <summary>True when running from the installed copy.</summary>
        public static bool IsRunningInstalledCopy
        {
            get
            {
                // Both sides are made full paths and compared case-insensitively, matching how
                // Windows treats paths.
                return string.Equals(Path.GetFullPath(RunningExe), Path.GetFullPath(LauncherPaths.InstalledExe),
                                     StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string Install()
        {
            string source = RunningExe;
            Directory.CreateDirectory(LauncherPaths.InstallDirectory);
            // Overwrites any earlier installed copy.
            File.Copy(source, LauncherPaths.InstalledExe, true);

            // Carry along the server settings file.
            string sourceConfig = Path.Combine(Path.GetDirectoryName(source), "TelleTro.Launcher.json");
            // The settings file is optional; without it only the executable is installed.
            if (File.Exists(sourceConfig))
            {
                File.Copy(sourceConfig, Path.Combine(LauncherPaths.InstallDirectory, "TelleTro.Launcher.json"), true);
            }

            CreateShortcut(DesktopShortcut, LauncherPaths.InstalledExe);
            CreateShortcut(StartMenuShortcut, LauncherPaths.InstalledExe);
            RegisterUninstall();

            Log.Write("Installed launcher to " + LauncherPaths.InstalledExe);
            return LauncherPaths.InstalledExe;
        }

        /// <summary>Refresh the Add/Remove Programs entry.</summary>
        public static void RefreshRegistration()
        {
            try
            {
                RegisterUninstall();
            }
            catch (Exception ex)
            {
                Log.Write("Could not update uninstall entry: " + ex.Message);
            }
        }

        private static void RegisterUninstall()
        {
            var version = typeof(SelfInstaller).Assembly.GetName().Version;
            // Written under the current user's hive, which needs no admin rights; CreateSubKey
            // opens an existing key, so repeat calls overwrite the values.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "TelleTro Desktop");
                key.SetValue("DisplayVersion", version.ToString(3));
                key.SetValue("Publisher", "TelleTro");
                key.SetValue("DisplayIcon", LauncherPaths.InstalledExe + ",0");
                key.SetValue("InstallLocation", LauncherPaths.Root);
                // Quoted because the install path may contain spaces; the flag tells the launcher
                // to run Uninstall.
                key.SetValue("UninstallString", "\"" + LauncherPaths.InstalledExe + "\" --uninstall");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("URLInfoAbout", "https://www.telletro.example");
            }
        }

        public static void Uninstall()
        {
            TryDelete(DesktopShortcut);
            TryDelete(StartMenuShortcut);
            try
            {
                // Also removes the per-customer shortcuts, which use the same name pattern.
                foreach (string shortcut in Directory.GetFiles(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "TelleTro Desktop (*).lnk"))
                {
                    TryDelete(shortcut);
                }
            }
            catch
            {
                // Desktop folder not available; carry on.
            }

            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
            }
            catch
            {
                // Missing key or access issue; carry on.
            }

            // Delete the version folders now.
            try
            {
                if (Directory.Exists(LauncherPaths.VersionsDirectory))
                {
                    // Removes every installed app version at once; a failure is swallowed so the
                    // state file below is still deleted.
                    Directory.Delete(LauncherPaths.VersionsDirectory, recursive: true);
                }
            }
            catch
            {
                // Files may be locked by a running copy; the user can finish off manually.
            }
            // Nothing here removes the installed launcher itself or the rest of the root folder;
            // ScheduleFolderRemoval does that.
            TryDelete(LauncherPaths.StateFile);

            Log.Write("Uninstalled");
        }

        /// <summary>
        /// Remove the whole install folder after the launcher process exits (we cannot delete ourselves).
        /// Retries because Explorer or a virus scan may briefly keep files open.
        /// </summary>
        public static void ScheduleFolderRemoval()
        {
            string folder = LauncherPaths.Root;
            // The cmd loop runs up to 15 rounds. Each round waits about two seconds with three
            // loopback pings, tries to remove the root folder, and exits once it is gone, which
            // gives roughly 30 seconds for this process to exit and release its files. The path is
            // quoted for spaces.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c for /l %i in (1,1,15) do (ping 127.0.0.1 -n 3 > nul & " +
                            "rmdir /s /q \"" + folder + "\" 2> nul & if not exist \"" + folder + "\" exit)",
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }

        /// <summary>
        /// Skips a missing file and ignores any deletion error, so callers never need their own try
        /// block.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Best effort.
            }
        }

        /// <summary>
        /// Any COM or file error is logged and swallowed, so a missing shortcut never stops an
        /// install.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string target, string arguments = null, string description = null)
        {
            try
            {
                var link = (IShellLinkW)new ShellLink();
                link.SetPath(target);
                if (!string.IsNullOrEmpty(arguments))
                {
                    // Fixes the customer this shortcut starts TelleTro for.
                    link.SetArguments(arguments);
                }
                // The working directory is the target's folder, so the launcher starts next to its
                // settings file.
                link.SetWorkingDirectory(Path.GetDirectoryName(target));
                link.SetDescription(description ?? "TelleTro Desktop");
                // Icon index 0 is the first icon inside the target executable.
                link.SetIconLocation(target, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcutPath, false);
            }
            catch (Exception ex)
            {
                Log.Write("Could not create shortcut " + shortcutPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// With InterfaceIsIUnknown the methods map by position in the native interface, so their
        /// order here must not change, even for methods that are never called.
        /// </summary>
        [ComImport]
        [Guid("000214F9-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch,
                         IntPtr pfd, uint fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch,
                                 out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
            void Resolve(IntPtr hwnd, uint fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }
    }
}
