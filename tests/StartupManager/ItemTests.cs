/*
 * Tests the startup manager's item logic: the order and lookup of the profile fields, splitting a
 * command line into program and arguments, file-based validity, and the view model's grouped
 * details, status and startup-mode texts, sort keys and search highlighting. Also tests text
 * export to a file, list filtering by origin and publisher, and reading scheduled tasks from a
 * Tasks folder under a temporary working directory.
 */
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.StartupManager.LibEngine.Logic;
using MelsaRa.StartupManager.WinApp.Configuration;
using MelsaRa.StartupManager.WinApp.Logic;
using MelsaRa.StartupManager.WinApp.Properties;
using MelsaRa.StartupManager.WinApp.Support;
using MelsaRa.StartupManager.WinApp.ViewModel;

namespace Tests.StartupManager;

public class ProfileItemsTests
{
    [Fact]
    public void ProfileItems_OrderLabelsAndLookups()
    {
        // The items come from the resource manager. Separator entries mark the borders between
        // groups of fields.
        var items = new ProfileItems(Resources.ResourceManager);

        Assert.Equal(new ProfileItemKey?[]
        {
            ProfileItemKey.Name, ProfileItemKey.Separator, ProfileItemKey.VersionText, ProfileItemKey.ComponentTypeText, ProfileItemKey.Separator,
            ProfileItemKey.PlatformText, ProfileItemKey.Publisher, ProfileItemKey.InstalledDate, ProfileItemKey.FileSizeApp, ProfileItemKey.FileSizeData,
            ProfileItemKey.Separator, ProfileItemKey.RegistryKeyPath, ProfileItemKey.RegistryValue, ProfileItemKey.InstalledLocation,
            ProfileItemKey.ArgumentsLine, ProfileItemKey.StatusText,
        }, items.Select(item => item.Key));
        // Every field except a separator needs a non-empty label; GetInfos relies on the labels to
        // show the details.
        Assert.All(items.Where(item => item.Key != ProfileItemKey.Separator), item => Assert.False(string.IsNullOrEmpty(item.Label)));
        Assert.Equal("Publisher", items.GetLabel(ProfileItemKey.Publisher));
        Assert.Equal("InstalledLocation", items.GetName(ProfileItemKey.InstalledLocation));

        // Name lookup ignores case ("publisher" finds Publisher). The Separator constant maps to
        // its key, and an unknown name gives null rather than throwing.
        Assert.Equal(ProfileItemKey.Publisher, items.GetKeyByName("publisher"));
        Assert.Equal(ProfileItemKey.Separator, items.GetKeyByName(ProfileItems.Separator));
        Assert.Null(items.GetKeyByName("NoSuchField"));
    }
}

public class AutostartItemTests
{
    /// <summary>
    /// The cases are: a quoted path with spaces; an unquoted path with spaces, kept whole up to its
    /// .EXE whatever the letter case; a bare name with no extension, split at the first space; and
    /// no arguments, which gives "".
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Tool\\tool.exe\" /min /x", "C:\\Program Files\\Tool\\tool.exe", "/min /x")]
    [InlineData("C:\\Program Files\\Tool\\tool.EXE -background", "C:\\Program Files\\Tool\\tool.EXE", "-background")]
    [InlineData("rundll32 shell32.dll,Control_RunDLL", "rundll32", "shell32.dll,Control_RunDLL")]
    [InlineData("C:\\Tools\\tool.exe", "C:\\Tools\\tool.exe", "")]
    public void SplitCommandLine_GivesProgramAndArguments(string commandLine, string path, string arguments)
    {
        Assert.Equal((path, arguments), AutostartItem.SplitCommandLine(commandLine));
    }

    [Fact]
    public void Validity_IsFileOnlyWhenTheProgramExists()
    {
        // A real 1234-byte file makes the item File-valid, with its size and date read from disk.
        var program = Path.GetTempFileName();
        File.WriteAllBytes(program, new byte[1234]);
        try
        {
            var found = new AutostartItem(OriginType.Registry, StartupModeType.Logon, $"\"{program}\" /run");
            Assert.Equal((ValidityType.File, program, "/run"), (found.Validity, found.InstalledLocation, found.ArgumentsLine));
            Assert.Equal(1234, found.FileSizeApp);
            Assert.NotNull(found.InstalledDate);
            Assert.True(found.IsValid);
        }
        finally
        {
            File.Delete(program);
        }

        // The same path after the file is deleted gives Incomplete and a size of 0.
        var missing = new AutostartItem(OriginType.Registry, StartupModeType.Logon, program);
        Assert.Equal(ValidityType.Incomplete, missing.Validity);
        Assert.Equal(0, missing.FileSizeApp);
    }
}

public class AutostartItemVMTests
{
    private static AutostartItemVM Updater(StartupModeType mode = StartupModeType.Logon) =>
        new AutostartItemVM(null!, new AutostartItem(OriginType.Registry, mode, @"C:\Tools\updater.exe /silent")
        {
            Name = "Updater",
            DisplayName = "Updater",
            RegistryKeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run",
            RegistryValue = "Updater",
        });

    [Fact]
    public void GetInfos_GroupsTheFieldsAndSkipsAnEmptyGroup()
    {
        var infos = Updater().GetInfos();

        // The version and platform fields are empty, so they drop out. The whole group from
        // PlatformText to FileSizeData is empty and disappears with its separator, which leaves
        // one separator between Type and Registry key.
        Assert.Equal(new[] { "Name", "", "Type", "", "Registry key", "Registry value", "Location", "Arguments", "Status" }, infos.Select(info => info.Label));
        Assert.Equal(new[] { "Updater", "", "Registry", "", @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", "Updater", @"C:\Tools\updater.exe", "/silent", "Program file not found" },
            infos.Select(info => info.Content));
    }

    [Fact]
    public void GetClipboardText_IndentsEveryFurtherLine()
    {
        var info = new AutostartItemVM.Info { Label = "Arguments", Content = "/a\r\n/b" };

        // The label "Arguments" (9 chars) is followed by two spaces. Each further line gets 11
        // spaces, so /b lines up under /a.
        Assert.Equal("Arguments  /a" + Environment.NewLine + "           /b", info.GetClipboardText(1));
    }

    [Fact]
    public void StatusText_FollowsTheValidity()
    {
        Assert.Equal("Program file not found", Updater().StatusText);
        // A Validity set explicitly decides the status text, whatever the command line.
        var unknown = new AutostartItemVM(null!, new AutostartItem(OriginType.Registry, StartupModeType.Logon, "") { Validity = ValidityType.Unknown });
        Assert.Equal("Unknown", unknown.StatusText);
        var badArguments = new AutostartItemVM(null!, new AutostartItem(OriginType.Registry, StartupModeType.Logon, "") { Validity = ValidityType.Invalid_Arguments });
        Assert.Equal("Invalid command line", badArguments.StatusText);
    }

    [Fact]
    public void StartupModeText_AndSortOrder()
    {
        // The combined Automatic and Delayed flags read as "Automatic (delayed)" and count as
        // enabled.
        var service = new AutostartItemVM(null!, new AutostartItem(OriginType.Service, StartupModeType.Automatic | StartupModeType.Delayed, "") { DisplayName = "Spooler" });

        Assert.Equal("Automatic (delayed)", service.StartupModeText);
        Assert.Equal(StartupModeSymbolType.Enabled, service.StartupModeSymbol);
        Assert.Equal("At logon", Updater().StartupModeText);
        Assert.Equal("Disabled", Updater(StartupModeType.Disabled).StartupModeText);
        Assert.Equal(StartupModeSymbolType.Disabled, Updater(StartupModeType.Disabled).StartupModeSymbol);

        // The sort key is a prefix that depends on the mode, followed by the name. The disabled
        // prefix "0A1" sorts before the enabled "0E1".
        Assert.Equal("0E1Updater", Updater().StartupSort);
        Assert.Equal("0A1Updater", Updater(StartupModeType.Disabled).StartupSort);
    }

    [Fact]
    public void NameWithSearch_HighlightsTheMatchAndPointsAtTheLocation()
    {
        var item = Updater();
        // Matching ignores case, while the highlighted text keeps the item's own casing. The name
        // gets the suffix " (see details)" in both searches here.
        item.SearchText = "date";
        Assert.Equal("Up<hl>date</hl>r (see details)", item.NameWithSearch);
        Assert.Equal(@"C:\Tools\up<hl>date</hl>r.exe", item.InstalledLocationWithSearch);

        item.SearchText = "upd";
        Assert.Equal("<hl>Upd</hl>ater (see details)", item.NameWithSearch);
    }
}

public class ClipboardExTests
{
    [Fact]
    public void SendTextToFile_WritesTheTextAndTheNotice()
    {
        var file = Path.GetTempFileName();
        try
        {
            // The file gets the text, a blank line, then a notice starting "Created on " that
            // names the product version; the call returns true.
            Assert.True(ClipboardEx.SendTextToFile("Name: Updater", file));

            var text = File.ReadAllText(file);
            Assert.StartsWith("Name: Updater" + Environment.NewLine + Environment.NewLine + "Created on ", text);
            Assert.Contains($" with ALRITRA StartupManager {Product.VersionString} - Copyright \u00a9 MelsaRa - https://www.melsara.com", text);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void SendTextToFile_PathThatCannotBeWritten_ReturnsFalse()
    {
        // The folder does not exist, so writing fails and the method returns false instead of
        // throwing.
        Assert.False(ClipboardEx.SendTextToFile("text", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "out.txt")));
    }
}

public class AutostartItemListVMTests
{
    [Fact]
    public void Fill_ShowsTheShownOriginsLessMicrosoftsOwnWhenFiltered()
    {
        var entries = new[]
        {
            new AutostartItem(OriginType.Registry, StartupModeType.Logon, "") { DisplayName = "Tool" },
            new AutostartItem(OriginType.Registry, StartupModeType.Logon, "") { DisplayName = "OneDrive", Publisher = "Microsoft Corporation" },
            new AutostartItem(OriginType.Service, StartupModeType.Automatic, "") { DisplayName = "Spooler" },
        };
        var list = new AutostartItemListVM();

        // The filter drops the item whose publisher is "Microsoft Corporation". The default
        // origins show Registry but not Service, so Spooler is missing.
        list.Fill(entries, new Settings { FilterMicrosoftApps = true });
        Assert.Equal(new[] { "Tool" }, list.Items.Select(item => item.Name));
        Assert.Equal(1, list.ItemCount);

        // With the filter off and both origins shown, all three items appear in input order. A
        // second Fill replaces the first list.
        list.Fill(entries, new Settings { ShowOrigins = new List<OriginType> { OriginType.Service, OriginType.Registry } });
        Assert.Equal(new[] { "Tool", "OneDrive", "Spooler" }, list.Items.Select(item => item.Name));
        // SelectedCount follows each item's Selected flag.
        list.Items[2].Selected = true;
        Assert.Equal(1, list.SelectedCount);
    }
}

[Collection(WorkingDirectoryCollection.Name)]
public class ScheduledTaskTests
{
    /// <summary>
    /// Windows keeps each task as UTF-16 XML, without an extension, under System32\Tasks.
    /// </summary>
    private static void WriteTask(string name, string triggers, string command, string arguments, bool enabled = true)
    {
        // The path is relative to the temporary working directory. A name with subfolders gets its
        // folders created first.
        var path = Path.Combine("Tasks", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The XML declares UTF-16 and the file is written with Encoding.Unicode, so the two agree.
        File.WriteAllText(path, $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers>{triggers}</Triggers>
              <Settings><Enabled>{(enabled ? "true" : "false")}</Enabled></Settings>
              <Actions Context="Author"><Exec><Command>{command}</Command><Arguments>{arguments}</Arguments></Exec></Actions>
            </Task>
            """, System.Text.Encoding.Unicode);
    }

    [Fact]
    public void GetItems_ReadsTheTaskFilesWithTheirModesAndSkipsOthers()
    {
        using var folder = new TempWorkingDirectory();
        // The task command refers to this variable; the test expects it expanded in
        // InstalledLocation.
        Environment.SetEnvironmentVariable("TASKS_VENDOR", @"C:\Program Files\Vendor");
        WriteTask(Path.Combine("Vendor", "Updater"), "<CalendarTrigger><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>",
            @"%TASKS_VENDOR%\updater.exe", "/check /quiet");
        // The quotes around the command are removed in InstalledLocation.
        WriteTask(Path.Combine("Vendor", "Sync", "Agent"), "<LogonTrigger />", @"""C:\Program Files\Vendor\agent.exe""", "--tray");
        WriteTask("Cleanup", "<BootTrigger />", @"C:\Tools\cleanup.exe", "/all", enabled: false);
        // A file that is not task XML is skipped, so only three items come back.
        File.WriteAllText(Path.Combine("Tasks", "Vendor", "notes.txt"), "not a task");

        // Name is the path under Tasks with a leading backslash, and DisplayName is its last part.
        // The daily calendar trigger gives Daily and the logon trigger gives Logon. The disabled
        // task is Disabled despite its boot trigger.
        var items = AutostartItem.GetItems(new[] { OriginType.TaskScheduler }).OrderBy(item => item.Name).ToList();

        Assert.Equal(new[]
        {
            (@"\Cleanup", "Cleanup", StartupModeType.Disabled, false, @"C:\Tools\cleanup.exe", "/all"),
            (@"\Vendor\Sync\Agent", "Agent", StartupModeType.Logon, true, @"C:\Program Files\Vendor\agent.exe", "--tray"),
            (@"\Vendor\Updater", "Updater", StartupModeType.Daily, true, @"C:\Program Files\Vendor\updater.exe", "/check /quiet"),
        }, items.Select(item => (item.Name, item.DisplayName, item.StartupMode, item.IsEnabled, item.InstalledLocation, item.ArgumentsLine)));
        // No scheduled-task item reports that its state can be changed.
        Assert.All(items, item => Assert.False(item.CanChangeState));
    }
}
