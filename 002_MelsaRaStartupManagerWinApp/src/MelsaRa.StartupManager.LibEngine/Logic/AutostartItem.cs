/*
 * One autostart entry and the engine's sources of them: the Run keys of HKCU and HKLM, whose
 * entries are switched off through Windows' own StartupApproved marks, and the services. A change
 * of the startup mode or a delete is written straight back through DalroTro.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MelsaRa.StartupManager.WinApp;
using Microsoft.Win32;

namespace MelsaRa.StartupManager.LibEngine.Logic
{
    public class AutostartItem
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupApprovedRunKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        /// <summary>
        /// Indexed by a service's Start value.
        /// </summary>
        private static readonly StartupModeType[] ServiceStartModes =
        {
            StartupModeType.Boot, StartupModeType.System, StartupModeType.Automatic, StartupModeType.Manual, StartupModeType.Disabled
        };

        private static readonly Regex CommandLinePattern = new Regex(@"^(""(?<path>[^""]*)""|(?<path>.*?\.exe)(?=\s|$)|(?<path>\S*))(?<args>.*)$", RegexOptions.IgnoreCase);

        private StartupModeType startupMode;

        /// <summary>
        /// Splits the command line into the program and its arguments and reads the program
        /// file's facts where it exists.
        /// </summary>
        public AutostartItem(OriginType origin, StartupModeType startupMode, string commandLine)
        {
            Origin = origin;
            this.startupMode = startupMode;
            (InstalledLocation, ArgumentsLine) = SplitCommandLine(commandLine);
            Validity = File.Exists(InstalledLocation) ? ValidityType.File : ValidityType.Incomplete;
            if (Validity == ValidityType.File)
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(InstalledLocation);
                Publisher = versionInfo.CompanyName ?? string.Empty;
                VersionText = versionInfo.FileVersion ?? string.Empty;
                Description = versionInfo.FileDescription ?? string.Empty;
                FileSizeApp = new FileInfo(InstalledLocation).Length;
                InstalledDate = File.GetCreationTime(InstalledLocation);
            }
        }

        /// <summary>
        /// Hive and subkey the entry is written to; null for an entry that has no source.
        /// </summary>
        internal RegistryKey? Hive { get; init; }
        internal string SubKey { get; init; } = string.Empty;

        public OriginType Origin { get; }
        public string Name { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public ValidityType Validity { get; init; }
        public string InstalledLocation { get; init; }
        public string ArgumentsLine { get; init; }
        public string RegistryKeyPath { get; init; } = string.Empty;
        public string RegistryValue { get; init; } = string.Empty;
        public string Publisher { get; init; } = string.Empty;
        public string VersionText { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string PlatformText { get; init; } = string.Empty;
        public DateTime? InstalledDate { get; init; }
        public long FileSizeApp { get; init; }
        public long FileSizeData { get; init; }
        public DateTime? LastUsedDate { get; init; }
        public StartupImpactType StartupImpact { get; init; }
        public int StartupImpactValue { get; init; }
        public string? LogoPath { get; init; }
        public string BackgroundColor { get; init; } = "Transparent";

        public bool IsService => Origin == OriginType.Service;
        public bool IsRegistryEntry => Origin == OriginType.Registry || Origin == OriginType.WindowsApps;
        public bool IsWindowsApp => Origin == OriginType.WindowsApps;
        public bool IsValid => Validity == ValidityType.File;
        public bool IsEnabled => IsRegistryEntry ? StartupMode == StartupModeType.Logon : StartupMode == StartupModeType.Automatic;
        public bool CanChangeState => Hive != null && DalroTro.CheckWriteAccess(Hive, SubKey);

        /// <summary>
        /// Setting it writes the new mode; the value changes only when that succeeded.
        /// </summary>
        public StartupModeType StartupMode
        {
            get => startupMode;
            set
            {
                if (value != startupMode && WriteStartupMode(value))
                    startupMode = value;
            }
        }

        /// <summary>
        /// Removes a Run entry and its StartupApproved mark; services and the other origins are
        /// not deleted.
        /// </summary>
        public bool Delete()
        {
            if (Hive == null || Origin != OriginType.Registry)
                return false;
            if (!DalroTro.DeleteKey(Hive, SubKey, Name))
                return false;
            if (DalroTro.Read(Hive, StartupApprovedRunKey, Name) != null)
                DalroTro.DeleteKey(Hive, StartupApprovedRunKey, Name);
            return true;
        }

        /// <summary>
        /// "C:\Program Files\App\app.exe" /min and C:\Program Files\App\app.exe /min both give the
        /// program path and "/min"; without quotes or ".exe" the path ends at the first space.
        /// </summary>
        public static (string Path, string Arguments) SplitCommandLine(string commandLine)
        {
            var match = CommandLinePattern.Match(commandLine.Trim());
            return (match.Groups["path"].Value, match.Groups["args"].Value.Trim());
        }

        /// <summary>
        /// The entries of the given origins; FileSystem, TaskScheduler and WindowsApps have no
        /// source here and give none.
        /// </summary>
        public static List<AutostartItem> GetItems(IEnumerable<OriginType> origins)
        {
            var items = new List<AutostartItem>();
            if (origins.Contains(OriginType.Registry))
            {
                items.AddRange(ReadRunKey(Registry.CurrentUser));
                items.AddRange(ReadRunKey(Registry.LocalMachine));
            }
            if (origins.Contains(OriginType.Service))
                items.AddRange(ReadServices());
            return items;
        }

        private static IEnumerable<AutostartItem> ReadRunKey(RegistryKey hive)
        {
            foreach (var name in DalroTro.GetValueNames(hive, RunKey))
            {
                if (DalroTro.Read(hive, RunKey, name) is not string commandLine)
                    continue;
                // Windows marks a switched-off entry with an odd first byte.
                bool disabled = DalroTro.Read(hive, StartupApprovedRunKey, name) is byte[] { Length: > 0 } mark && (mark[0] & 1) != 0;
                yield return new AutostartItem(OriginType.Registry, disabled ? StartupModeType.Disabled : StartupModeType.Logon, commandLine)
                {
                    Hive = hive,
                    SubKey = RunKey,
                    Name = name,
                    DisplayName = name,
                    RegistryKeyPath = hive.Name + "\\" + RunKey,
                    RegistryValue = name,
                };
            }
        }

        private static IEnumerable<AutostartItem> ReadServices()
        {
            var hive = Registry.LocalMachine;
            foreach (var name in DalroTro.GetSubKeyNames(hive, ServicesKey))
            {
                var key = ServicesKey + "\\" + name;
                if (DalroTro.Read(hive, key, "ImagePath") is not string imagePath)
                    continue;
                var start = DalroTro.Read(hive, key, "Start") as int? ?? -1;
                var mode = start >= 0 && start < ServiceStartModes.Length ? ServiceStartModes[start] : StartupModeType.Disabled;
                if (mode == StartupModeType.Automatic && DalroTro.Read(hive, key, "DelayedAutostart") as int? == 1)
                    mode |= StartupModeType.Delayed;
                yield return new AutostartItem(OriginType.Service, mode, ExpandServicePath(imagePath))
                {
                    Hive = hive,
                    SubKey = key,
                    Name = name,
                    DisplayName = DalroTro.Read(hive, key, "DisplayName") as string ?? name,
                    RegistryKeyPath = hive.Name + "\\" + key,
                    RegistryValue = "ImagePath",
                };
            }
        }

        /// <summary>
        /// Drivers name their file relative to the Windows folder or in NT form.
        /// </summary>
        private static string ExpandServicePath(string imagePath)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (imagePath.StartsWith(@"\??\"))
                return imagePath.Substring(4);
            if (imagePath.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(windows, imagePath.Substring(12));
            if (imagePath.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(windows, imagePath);
            return imagePath;
        }

        private bool WriteStartupMode(StartupModeType mode)
        {
            if (Hive == null)
                return false;

            if (Origin == OriginType.Registry)
            {
                // StartupApproved value: first byte 2 is on, 3 is off with the time it was switched off.
                var mark = new byte[12];
                mark[0] = mode == StartupModeType.Disabled ? (byte)3 : (byte)2;
                if (mode == StartupModeType.Disabled)
                    BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(mark, 4);
                return DalroTro.Write(Hive, StartupApprovedRunKey, Name, mark, RegistryValueKind.Binary);
            }

            if (Origin == OriginType.Service)
            {
                int start = Array.IndexOf(ServiceStartModes, mode & ~StartupModeType.Delayed);
                return start >= 0
                    && DalroTro.Write(Hive, SubKey, "Start", start, RegistryValueKind.DWord)
                    && DalroTro.Write(Hive, SubKey, "DelayedAutostart", mode.HasFlag(StartupModeType.Delayed) ? 1 : 0, RegistryValueKind.DWord);
            }

            return false;
        }
    }
}
