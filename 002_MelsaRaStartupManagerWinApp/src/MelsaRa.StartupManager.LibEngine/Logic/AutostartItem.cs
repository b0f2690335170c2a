/*
 * One autostart entry and the engine's sources of them: the Run keys and the Startup folders of
 * HKCU and HKLM, whose entries are switched off through Windows' own StartupApproved marks, the
 * startup tasks of packaged apps, the services and the scheduled tasks' definition files. A change
 * of the startup mode or a delete is written straight back through RegistryHelper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MelsaRa.StartupManager.WinApp;
using Microsoft.Win32;

namespace MelsaRa.StartupManager.LibEngine.Logic
{
    /// <summary>
    /// The constructor and the readers' object initializers set an entry's facts. Afterwards only
    /// StartupMode changes, and only through a successful registry write.
    /// </summary>
    public class AutostartItem
    {
        /// <summary>
        /// The same relative Run path is read under both HKCU and HKLM.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The StartupApproved keys hold each entry's on/off mark under the same name as the Run
        /// value or the Startup folder file.
        /// </summary>
        private const string StartupApprovedRunKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        private const string StartupApprovedStartupFolderKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        /// <summary>
        /// This is the per-user key of packaged apps' startup tasks. ReadAppStartupTasks walks two
        /// levels below it: package family, then task id.
        /// </summary>
        private const string AppStartupTasksKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

        /// <summary>
        /// A task file's elements must be in this namespace. A root element outside it is not read
        /// as a task.
        /// </summary>
        private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        /// <summary>
        /// Indexed by a service's Start value.
        /// </summary>
        private static readonly StartupModeType[] ServiceStartModes =
        {
            StartupModeType.Boot, StartupModeType.System, StartupModeType.Automatic, StartupModeType.Manual, StartupModeType.Disabled
        };

        /// <summary>
        /// The alternatives are tried in order: a quoted path taken without its quotes, then the
        /// shortest prefix ending in ".exe" followed by whitespace or the end, then the first run
        /// of non-space characters. Everything after that becomes args. For example, C:\Program
        /// Files\App\app.exe /min gives path C:\Program Files\App\app.exe and args " /min".
        /// </summary>
        private static readonly Regex CommandLinePattern = new Regex(@"^(""(?<path>[^""]*)""|(?<path>.*?\.exe)(?=\s|$)|(?<path>\S*))(?<args>.*)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The constructor stores this field without writing anything. After that it changes only
        /// through the StartupMode setter.
        /// </summary>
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
            // Only an existing file counts as File. An empty path, as given for app tasks, yields
            // Incomplete here, which their initializer then replaces with Unknown.
            Validity = File.Exists(InstalledLocation) ? ValidityType.File : ValidityType.Incomplete;
            if (Validity == ValidityType.File)
            {
                // File facts are read only for an existing file. Otherwise Publisher, VersionText
                // and Description stay empty, FileSizeApp stays 0 and InstalledDate stays null.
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
        /// <summary>
        /// SubKey is the Run key for Run entries and the StartupApproved folder key for Startup
        /// files. App tasks and services use their own key.
        /// </summary>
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
        /// <summary>
        /// WindowsApps counts here, so an app task is enabled only at Logon, like a Run entry.
        /// </summary>
        public bool IsRegistryEntry => Origin == OriginType.Registry || Origin == OriginType.WindowsApps;
        public bool IsWindowsApp => Origin == OriginType.WindowsApps;
        public bool IsValid => Validity == ValidityType.File;
        /// <summary>
        /// A scheduled task is enabled unless its Disabled bit is set, including a mode of 0 from
        /// unknown triggers. Run entries and app tasks must equal Logon exactly. Startup files and
        /// services must equal Automatic exactly.
        /// </summary>
        public bool IsEnabled => Origin == OriginType.TaskScheduler
            ? !StartupMode.HasFlag(StartupModeType.Disabled)
            : IsRegistryEntry ? StartupMode == StartupModeType.Logon : StartupMode == StartupModeType.Automatic;
        /// <summary>
        /// Scheduled tasks have no Hive, so this is always false for them. For other entries, write
        /// access is checked on every read.
        /// </summary>
        public bool CanChangeState => Hive != null && RegistryHelper.CheckWriteAccess(Hive, SubKey);

        /// <summary>
        /// Setting it writes the new mode; the value changes only when that succeeded.
        /// </summary>
        public StartupModeType StartupMode
        {
            get => startupMode;
            set
            {
                // Assigning the current value writes nothing. A failed write keeps the old value,
                // so reading the property back shows whether the change took effect.
                if (value != startupMode && WriteStartupMode(value))
                    startupMode = value;
            }
        }

        /// <summary>
        /// The key of the StartupApproved marks of a Run entry or a Startup folder's file.
        /// </summary>
        private string StartupApprovedKey => Origin == OriginType.FileSystem ? StartupApprovedStartupFolderKey : StartupApprovedRunKey;

        /// <summary>
        /// Removes a Run entry or a Startup folder's file, and its StartupApproved mark; services
        /// and the other origins are not deleted.
        /// </summary>
        public bool Delete()
        {
            // Only Run entries and Startup folder files with a hive can be deleted. Every other
            // entry returns false without changing anything.
            if (Hive == null || (Origin != OriginType.Registry && Origin != OriginType.FileSystem))
                return false;
            // A Run entry removes its value Name under Run. A Startup file deletes the file
            // itself, whose path the quoted command line kept whole in InstalledLocation.
            if (Origin == OriginType.Registry ? !RegistryHelper.DeleteKey(Hive, SubKey, Name) : !DeleteFile(InstalledLocation))
                return false;
            // The mark is removed only after the entry itself is gone, and only if one exists. The
            // mark's removal result does not change the return value.
            if (RegistryHelper.Read(Hive, StartupApprovedKey, Name) != null)
                RegistryHelper.DeleteKey(Hive, StartupApprovedKey, Name);
            return true;
        }

        private static bool DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                // Any exception from File.Delete is reported as false.
                return false;
            }
        }

        /// <summary>
        /// "C:\Program Files\App\app.exe" /min and C:\Program Files\App\app.exe /min both give the
        /// program path and "/min"; without quotes or ".exe" the path ends at the first space.
        /// </summary>
        public static (string Path, string Arguments) SplitCommandLine(string commandLine)
        {
            // Trimming first keeps leading spaces from giving an empty path. An empty command line
            // gives an empty path and empty arguments.
            var match = CommandLinePattern.Match(commandLine.Trim());
            // The args group keeps its leading space, so it is trimmed here: " /min" becomes
            // "/min".
            return (match.Groups["path"].Value, match.Groups["args"].Value.Trim());
        }

        /// <summary>
        /// The entries of the given origins; the packaged apps' startup tasks (WindowsApps) are read
        /// along with Registry.
        /// </summary>
        public static List<AutostartItem> GetItems(IEnumerable<OriginType> origins)
        {
            // Sources are added in this order: HKCU Run, HKLM Run, app tasks, user Startup, common
            // Startup, services, scheduled tasks. Because origins are tested with Contains,
            // duplicate origins do not duplicate entries. WindowsApps on its own reads nothing.
            var items = new List<AutostartItem>();
            if (origins.Contains(OriginType.Registry))
            {
                items.AddRange(ReadRunKey(Registry.CurrentUser));
                items.AddRange(ReadRunKey(Registry.LocalMachine));
                items.AddRange(ReadAppStartupTasks());
            }
            if (origins.Contains(OriginType.FileSystem))
            {
                // The per-user folder's marks are looked up under HKCU, and the common folder's
                // under HKLM.
                items.AddRange(ReadStartupFolder(Environment.SpecialFolder.Startup, Registry.CurrentUser));
                items.AddRange(ReadStartupFolder(Environment.SpecialFolder.CommonStartup, Registry.LocalMachine));
            }
            if (origins.Contains(OriginType.Service))
                items.AddRange(ReadServices());
            if (origins.Contains(OriginType.TaskScheduler))
                items.AddRange(ReadScheduledTasks());
            return items;
        }

        /// <summary>
        /// Windows marks a switched-off entry with an odd first byte.
        /// </summary>
        private static bool IsSwitchedOff(RegistryKey hive, string startupApprovedKey, string name)
        {
            // A non-empty byte array with an odd first byte means off. WriteStartupMode writes 3
            // for off and 2 for on. A missing value or one that is not a byte array counts as on.
            return RegistryHelper.Read(hive, startupApprovedKey, name) is byte[] { Length: > 0 } mark && (mark[0] & 1) != 0;
        }

        private static IEnumerable<AutostartItem> ReadRunKey(RegistryKey hive)
        {
            foreach (var name in RegistryHelper.GetValueNames(hive, RunKey))
            {
                // Values that are not strings are skipped.
                if (RegistryHelper.Read(hive, RunKey, name) is not string commandLine)
                    continue;
                bool disabled = IsSwitchedOff(hive, StartupApprovedRunKey, name);
                // Run entries start as either Logon or Disabled.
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

        private static IEnumerable<AutostartItem> ReadStartupFolder(Environment.SpecialFolder folder, RegistryKey hive)
        {
            var path = Environment.GetFolderPath(folder);
            // A missing folder yields no entries.
            if (!Directory.Exists(path))
                yield break;
            foreach (var file in Directory.EnumerateFiles(path))
            {
                var name = Path.GetFileName(file);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;
                bool disabled = IsSwitchedOff(hive, StartupApprovedStartupFolderKey, name);
                // The path is wrapped in quotes so SplitCommandLine keeps a path with spaces whole
                // and leaves no arguments. Startup files start as Automatic or Disabled.
                yield return new AutostartItem(OriginType.FileSystem, disabled ? StartupModeType.Disabled : StartupModeType.Automatic, "\"" + file + "\"")
                {
                    Hive = hive,
                    SubKey = StartupApprovedStartupFolderKey,
                    Name = name,
                    DisplayName = Path.GetFileNameWithoutExtension(name),
                    RegistryValue = name,
                };
            }
        }

        /// <summary>
        /// One key per package family and task id, with a State of 2 or 4 when the task is on.
        /// </summary>
        private static IEnumerable<AutostartItem> ReadAppStartupTasks()
        {
            // Only HKCU is read for app startup tasks.
            var hive = Registry.CurrentUser;
            foreach (var family in RegistryHelper.GetSubKeyNames(hive, AppStartupTasksKey))
            {
                foreach (var taskId in RegistryHelper.GetSubKeyNames(hive, AppStartupTasksKey + "\\" + family))
                {
                    var key = AppStartupTasksKey + "\\" + family + "\\" + taskId;
                    // A task key without an integer State is skipped.
                    if (RegistryHelper.Read(hive, key, "State") is not int state)
                        continue;
                    // A State of 2 or 4 reads as Logon, and any other integer as Disabled. The
                    // empty command line means no file facts are read.
                    yield return new AutostartItem(OriginType.WindowsApps, state == 2 || state == 4 ? StartupModeType.Logon : StartupModeType.Disabled, string.Empty)
                    {
                        Hive = hive,
                        SubKey = key,
                        Name = taskId,
                        DisplayName = family.Split('_')[0],
                        Validity = ValidityType.Unknown,
                        RegistryKeyPath = hive.Name + "\\" + key,
                        RegistryValue = "State",
                    };
                }
            }
        }

        private static IEnumerable<AutostartItem> ReadScheduledTasks()
        {
            // This is the Tasks folder under the system folder, for example
            // C:\Windows\System32\Tasks.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
            if (!Directory.Exists(folder))
                yield break;
            // Every file in every subfolder is tried, whatever its extension. Files that fail to
            // parse yield null and are skipped.
            foreach (var file in Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true }))
            {
                if (ReadScheduledTask(folder, file) is AutostartItem item)
                    yield return item;
            }
        }

        /// <summary>
        /// A task that runs a program; null for a file that can't be read or isn't such a task.
        /// </summary>
        private static AutostartItem? ReadScheduledTask(string folder, string file)
        {
            try
            {
                var task = XDocument.Load(file).Root;
                // A missing root or one that is not Task in the namespace is rejected.
                if (task?.Name != TaskNamespace + "Task")
                    return null;
                // Only the first Exec action is read.
                var exec = task.Element(TaskNamespace + "Actions")?.Element(TaskNamespace + "Exec");
                var command = exec?.Element(TaskNamespace + "Command")?.Value;
                if (string.IsNullOrEmpty(command))
                    return null;

                // The mode starts with no bits set. Triggers add bits to it.
                StartupModeType mode = 0;
                // An explicit Enabled of false gives Disabled alone, and the triggers are ignored.
                // A missing Enabled element falls through to the triggers.
                if ((bool?)task.Element(TaskNamespace + "Settings")?.Element(TaskNamespace + "Enabled") == false)
                    mode = StartupModeType.Disabled;
                else
                {
                    // Each trigger ORs in its bit, so a task with a logon trigger and a boot
                    // trigger gets Logon|Boot. Unknown triggers add 0.
                    foreach (var trigger in task.Element(TaskNamespace + "Triggers")?.Elements() ?? Enumerable.Empty<XElement>())
                        mode |= trigger.Name.LocalName switch
                        {
                            "LogonTrigger" => StartupModeType.Logon,
                            "BootTrigger" => StartupModeType.Boot,
                            "TimeTrigger" => StartupModeType.Time,
                            "EventTrigger" => StartupModeType.Event,
                            "IdleTrigger" => StartupModeType.Idle,
                            "CalendarTrigger" when trigger.Element(TaskNamespace + "ScheduleByDay") != null => StartupModeType.Daily,
                            "CalendarTrigger" when trigger.Element(TaskNamespace + "ScheduleByWeek") != null => StartupModeType.Weekly,
                            "CalendarTrigger" => StartupModeType.Time,
                            _ => 0,
                        };
                }

                // Only the command has its environment variables expanded. With no Arguments, the
                // trailing space is trimmed later by SplitCommandLine.
                var commandLine = Environment.ExpandEnvironmentVariables(command) + " " + exec.Element(TaskNamespace + "Arguments")?.Value;
                // No Hive is set, so a task can't change its mode and Delete returns false for it.
                return new AutostartItem(OriginType.TaskScheduler, mode, commandLine)
                {
                    // schtasks names a task by its path under Tasks.
                    Name = "\\" + Path.GetRelativePath(folder, file).Replace(Path.DirectorySeparatorChar, '\\'),
                    DisplayName = Path.GetFileName(file),
                };
            }
            catch
            {
                return null;
            }
        }

        private static IEnumerable<AutostartItem> ReadServices()
        {
            var hive = Registry.LocalMachine;
            foreach (var name in RegistryHelper.GetSubKeyNames(hive, ServicesKey))
            {
                var key = ServicesKey + "\\" + name;
                if (RegistryHelper.Read(hive, key, "ImagePath") is not string imagePath)
                    continue;
                // A missing or non-integer Start becomes -1. Any value outside 0 to 4 maps to
                // Disabled: for example 2 gives Automatic and 7 gives Disabled.
                var start = RegistryHelper.Read(hive, key, "Start") as int? ?? -1;
                var mode = start >= 0 && start < ServiceStartModes.Length ? ServiceStartModes[start] : StartupModeType.Disabled;
                // DelayedAutostart is considered only for Automatic, which gives
                // Automatic|Delayed.
                if (mode == StartupModeType.Automatic && RegistryHelper.Read(hive, key, "DelayedAutostart") as int? == 1)
                    mode |= StartupModeType.Delayed;
                yield return new AutostartItem(OriginType.Service, mode, ExpandServicePath(imagePath))
                {
                    Hive = hive,
                    SubKey = key,
                    Name = name,
                    DisplayName = RegistryHelper.Read(hive, key, "DisplayName") as string ?? name,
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
            // An NT-form path drops its four-character prefix: \??\C:\x.sys becomes C:\x.sys.
            if (imagePath.StartsWith(@"\??\"))
                return imagePath.Substring(4);
            // \SystemRoot\ is 12 characters long, so \SystemRoot\System32\drivers\x.sys becomes
            // the Windows folder plus System32\drivers\x.sys.
            if (imagePath.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(windows, imagePath.Substring(12));
            if (imagePath.StartsWith(@"System32\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(windows, imagePath);
            // Any other form, such as a quoted path with arguments, is passed on unchanged for
            // SplitCommandLine to split.
            return imagePath;
        }

        private bool WriteStartupMode(StartupModeType mode)
        {
            // Entries without a hive, such as scheduled tasks, can't be written.
            if (Hive == null)
                return false;

            // For these origins only the StartupApproved mark is written, and the Run value or the
            // file is left alone. Any mode other than Disabled writes the on mark.
            if (Origin == OriginType.Registry || Origin == OriginType.FileSystem)
            {
                // StartupApproved value: first byte 2 is on, 3 is off with the time it was switched off.
                var mark = new byte[12];
                // The off mark stores the current UTC file time in bytes 4 to 11. The on mark
                // leaves bytes 1 to 11 zero.
                mark[0] = mode == StartupModeType.Disabled ? (byte)3 : (byte)2;
                if (mode == StartupModeType.Disabled)
                    BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(mark, 4);
                return RegistryHelper.Write(Hive, StartupApprovedKey, Name, mark, RegistryValueKind.Binary);
            }

            if (Origin == OriginType.WindowsApps)
                return RegistryHelper.Write(Hive, SubKey, "State", mode == StartupModeType.Disabled ? 1 : 2, RegistryValueKind.DWord);

            if (Origin == OriginType.Service)
            {
                // The Delayed bit is removed before the lookup, so Automatic|Delayed gives Start 2
                // with DelayedAutostart 1. A mode not in the table, such as Logon, gives -1, and
                // nothing is written. If the DelayedAutostart write fails, the new Start value
                // stays written and false is returned.
                int start = Array.IndexOf(ServiceStartModes, mode & ~StartupModeType.Delayed);
                return start >= 0
                    && RegistryHelper.Write(Hive, SubKey, "Start", start, RegistryValueKind.DWord)
                    && RegistryHelper.Write(Hive, SubKey, "DelayedAutostart", mode.HasFlag(StartupModeType.Delayed) ? 1 : 0, RegistryValueKind.DWord);
            }

            // Any other origin has nothing that can be written.
            return false;
        }
    }
}
