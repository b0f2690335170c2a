/*
 * Collects application-wide constants and lookups: names used for logging and the event log, paths
 * derived from the running assembly's base directory, the temp file used for Notepad export, and
 * OS checks. The Windows version checks read the CurrentVersion key through RegistryHelper.Read and fall
 * back to Environment.OSVersion when that path throws, and IsWindows8 also when the values are
 * missing. Most members are computed on each access;
 * only GetStartupFolder caches its value in a private field.
 */
using System;
using System.Globalization;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace MelsaRa.StartupManager.WinApp
{
    public static class Globals
    {
        // Application constants
        public const string ApplicationName = "ALRITRA StartupManager";
        public const string CmdLogName = "OOSMCMD";
        public const string AppIdentifier = "CALDATO";
        /// <summary>
        /// Formats the About_Version resource with the product version string as its single
        /// argument, using the invariant culture so the result doesn't vary with the user's locale.
        /// </summary>
        public static string VersionStringComplete => string.Format(CultureInfo.InvariantCulture, Properties.Resources.About_Version, Shared.Lib.Base.Config.Product.VersionString);

        /// <summary>
        /// Log files sit beside the executable, so writing them needs write access to the
        /// application's base directory.
        /// </summary>
        public static string LoggingPath
        {
            get
            {
                return StartupPath;
            }
        }

        public static string LoggingFilenamePath => Path.Combine(LoggingPath, LogFilename);

        public static string SettingsFilenamePath => Path.Combine(StartupPath, "Settings.xml");

        /// <summary>
        /// The log name is the process name plus .log, so a process named X writes X.log in the
        /// base directory.
        /// </summary>
        public static string LogFilename => string.Format(CultureInfo.InvariantCulture, "{0}.log", Shared.Lib.Base.Config.Product.ProcessName);

        public static string StartupPath
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        public static string ExecutablePath
        {
            get
            {
                // GetEntryAssembly returns the assembly the process was launched with, so this
                // points at the executable rather than at a library that reads it.
                return Assembly.GetEntryAssembly().Location;
            }
        }

        public static string ProductName => Assembly.GetExecutingAssembly().GetName().Name;

        public static string GetProgramEventlogSource
        {
            get
            {
                return AppIdentifier;
            }
        }

        /// <summary>
        /// Fixed name in the user's temp folder; ClipboardEx.SendTextToNotepad overwrites it on
        /// every export.
        /// </summary>
        public static string ExportFileForNotepadPath
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "AutoStartInfo.txt");
            }
        }

        private static bool IsValidPath(string path)
        {
            try
            {
                Path.GetFullPath(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsWindows10
        {
            get
            {
                try
                {
                    // A missing value casts to null and compares false, because Read returns null
                    // rather than throwing; the catch below runs only when a stored value isn't an
                    // int and the cast throws.
                    int? windowMajor = (int?)RegistryHelper.Read(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber");
                    int? windowsMinor = (int?)RegistryHelper.Read(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber");
                    // Windows 10 and Windows 11 both report major 10 and minor 0, so both count as
                    // true here.
                    return windowMajor == 10 && windowsMinor == 0;
                }
                catch
                {
                    var windowsMajorVersion = Environment.OSVersion.Version.Major;
                    var windowsMinorVersion = Environment.OSVersion.Version.Minor;
                    return windowsMajorVersion == 10 && windowsMinorVersion == 0;
                }
            }
        }

        public static bool IsWindows8
        {
            get
            {
                try
                {
                    // Windows 8 and 8.1 have no version number values, so there the OS version is used.
                    int? windowMajor = (int?)RegistryHelper.Read(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber") ?? Environment.OSVersion.Version.Major;
                    int? windowsMinor = (int?)RegistryHelper.Read(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber") ?? Environment.OSVersion.Version.Minor;
                    // Minor 2 and 3 match versions 6.2 and 6.3, which are Windows 8 and Windows
                    // 8.1.
                    return windowMajor == 6 && (windowsMinor == 3 || windowsMinor == 2);
                }
                catch
                {
                    var windowsMajorVersion = Environment.OSVersion.Version.Major;
                    var windowsMinorVersion = Environment.OSVersion.Version.Minor;
                    return windowsMajorVersion == 6 && (windowsMinorVersion == 3 || windowsMinorVersion == 2);
                }
            }
        }

        public static bool Is64BitOS
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static string GetStartupFolder
        {
            get
            {
                // Computed once on first access; later calls return the cached string.
                if (_startupFolder == null)
                {
                    _startupFolder = AppDomain.CurrentDomain.BaseDirectory;
                    // Appends a backslash only when one is missing, so C:\Tool becomes C:\Tool\
                    // and C:\Tool\ is kept as it is.
                    if (_startupFolder.Substring(_startupFolder.Length - 1) != @"\")
                        _startupFolder += @"\";
                }
                return _startupFolder;
            }
        }

        private static string _startupFolder;

        /// <summary>
        /// Public mutable switch with default true; any code may turn it off at run time.
        /// </summary>
        public static bool AllowExportToNotepad = true;
    }
}
