/*
 * Tests WinRE by running each case in its own temporary working directory, where the Windows paths
 * it names land as plain files, and by finding the programs it starts in a stubs folder that the
 * static constructor puts at the front of PATH. xUnit builds a new instance per test, so the
 * folder and the configured winRE field are fresh each time. The collection attribute keeps these
 * tests serial because the working directory is shared by the whole process.
 */
using WinREsupport;

namespace Tests.WinREsupport;

/// <summary>
/// The Windows paths WinRE names are plain file names in the working directory here, and the
/// programs it starts are the stand-ins in stubs/, put on PATH.
/// </summary>
[Collection(WorkingDirectoryCollection.Name)]
public class WinRETests : IDisposable
{
    /// <summary>
    /// The settings file that the recovery-control tests read back after WinRE writes it.
    /// </summary>
    private const string ReAgentXml = @"C:\Windows\System32\Recovery\ReAgent.xml";

    /// <summary>
    /// Initialized before the winRE field, so the working directory has already switched by the
    /// time WinRE is built; Dispose undoes it.
    /// </summary>
    private readonly TempWorkingDirectory folder = new TempWorkingDirectory();

    /// <summary>
    /// The callback ignores whatever it is given. The registry and agent properties feed the export
    /// and start.cmd tests, and one test clears them without touching other tests because each test
    /// gets its own instance.
    /// </summary>
    private readonly WinRE winRE = new WinRE(@"C:\Program Files\Product", "OOD", _ => { }, @"x:\OOD\start.exe")
    {
        ProductRegistry = @"HKLM\SOFTWARE\Product",
        ProductClassRegistry = @"HKLM\SOFTWARE\Classes\Product.File",
        ProductAgentName = "ProductAgent",
        ProductAgentPath = @"x:\OOD\agent.exe",
    };

    /// <summary>
    /// Runs once per process, before any test, so every started program resolves from stubs first.
    /// </summary>
    static WinRETests()
    {
        // Walks up from the build output until it reaches the folder that holds Tools.slnx, which
        // is where stubs lives.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Tools.slnx")))
            root = root.Parent!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// Restores the earlier working directory, clears read-only attributes and deletes the
    /// temporary folder, so files the tests mark read-only still get removed.
    /// </summary>
    public void Dispose() => folder.Dispose();

    [Fact]
    public void ControlRecoveryEnvironment_PassesSwitchAndImagePath()
    {
        Assert.True(WinRE.ControlRecoveryEnvironment(true, target: folder.Path));
        var xml = File.ReadAllText(ReAgentXml);
        Assert.Contains("<InstallState state=\"1\"/>", xml);
        Assert.Contains($"<ImageLocation path=\"{folder.Path}\"", xml);

        // Disabling with rebuildXML must copy the previous settings to .bak before rewriting them,
        // so the backup has to equal the text captured just above.
        Assert.True(WinRE.ControlRecoveryEnvironment(false, rebuildXML: true));
        Assert.Equal(xml, File.ReadAllText(ReAgentXml + ".bak"));
        Assert.Contains("<InstallState state=\"0\"/>", File.ReadAllText(ReAgentXml));
    }

    [Fact]
    public void ControlRecoveryEnvironment_MissingImageFolder_Fails()
    {
        // An image folder that does not exist makes the call return false.
        Assert.False(WinRE.ControlRecoveryEnvironment(true, target: Path.Combine(folder.Path, "missing")));
    }

    [Fact]
    public void ExportRegistry_WritesProductClassAndNetFiles()
    {
        Assert.True(winRE.ExportProductRegistry(folder.Path));
        Assert.True(winRE.ExportClassRegistry(folder.Path));

        Assert.Contains(@"[HKEY_LOCAL_MACHINE\SOFTWARE\Product]", File.ReadAllText("product.reg"));
        Assert.StartsWith("Windows Registry Editor Version 5.00", File.ReadAllText("class.reg"));
        Assert.Contains(@"[HKEY_LOCAL_MACHINE\SOFTWARE\Classes\Product.File]", File.ReadAllText("class.reg"));
        // In a .reg file, backslashes inside string values are doubled, so the expected install
        // root reads x:\\OOD\\ in the file.
        Assert.Contains("\"InstallRoot\"=\"x:\\\\OOD\\\\\"", File.ReadAllText("net.reg"));
    }

    [Fact]
    public void ExportRegistry_ExportFailure_ReturnsFalse()
    {
        // Empty key names make both exports fail, and no net.reg may be left behind.
        winRE.ProductRegistry = string.Empty;
        winRE.ProductClassRegistry = string.Empty;

        Assert.False(winRE.ExportProductRegistry(folder.Path));
        Assert.False(winRE.ExportClassRegistry(folder.Path));
        Assert.False(File.Exists("net.reg"));
    }

    [Fact]
    public void CreateRecoveryPartition_RunsTheDiskpartScript()
    {
        Assert.True(WinRE.CreateRecoveryPartition());
        Assert.StartsWith("select vol c", File.ReadAllText(Path.Combine(Path.GetTempPath(), "diskpart.txt")));
    }

    [Theory]
    [InlineData(@"C:\Program Files\Product", @"x:\\OOD")]
    [InlineData(@"C:\Program Files\Product\", @"x:\\OOD\\")]
    public void FixupRegFiles_PointsTheProductPathAtTheBootDrive(string productDirectory, string expected)
    {
        // Escapes the path the way a .reg file stores it, for example C:\\Program Files\\Product.
        // The second case shows that a trailing backslash carries through to x:\\OOD\\.
        var escaped = productDirectory.Replace(@"\", @"\\");
        File.WriteAllText("product.reg", $"\"InstallLocation\"=\"{escaped}\"\r\n");
        File.WriteAllText("class.reg", $"@=\"{escaped}\\\\viewer.exe\"\r\n");

        // The fourth constructor argument is left empty because rewriting the .reg files does not
        // use it.
        Assert.True(new WinRE(productDirectory, "OOD", _ => { }, "").FixupRegFiles(folder.Path));

        Assert.Equal($"\"InstallLocation\"=\"{expected}\"\r\n", File.ReadAllText("product.reg"));
        Assert.Equal($"@=\"{expected}\\\\viewer.exe\"\r\n", File.ReadAllText("class.reg"));
    }

    [Fact]
    public void WriteStartCMD_ImportsTheRegistryAndStartsAgentAndProduct()
    {
        Assert.True(winRE.WriteStartCMD(folder.Path));

        // The order matters: the three registry imports come before the agent service is created
        // and started, and the product runs last with a wait.
        Assert.Equal(new[]
        {
            @"REG IMPORT X:\product.reg", @"REG IMPORT X:\class.reg", @"REG IMPORT X:\net.reg", "START /MIN",
            @"SC CREATE ProductAgent binpath= ""x:\OOD\agent.exe"" type= own", "NET START \"ProductAgent\"", @"start /wait x:\OOD\start.exe", "pause",
        }, File.ReadAllLines("start.cmd"));
    }

    [Fact]
    public void WriteWinpeshlINI_ReplacesAReadOnlyFile()
    {
        const string ini = @"windows\system32\winpeshl.ini";
        File.WriteAllText(ini, "[LaunchApps]");
        // The read-only attribute checks that the existing file is still replaced, not left as it
        // was.
        File.SetAttributes(ini, FileAttributes.ReadOnly);

        Assert.True(WinRE.WriteWinpeshlINI(folder.Path));

        Assert.Equal(new[] { "[LaunchApp]", @"AppPath=cmd /c X:\start.cmd" }, File.ReadAllLines(ini));
    }

    [Fact]
    public void CopyFolder_CopiesNestedFoldersOverReadOnlyFiles()
    {
        Directory.CreateDirectory(Path.Combine("source", "sub", "deeper"));
        File.WriteAllText(Path.Combine("source", "a.txt"), "new a");
        File.WriteAllText(Path.Combine("source", "sub", "deeper", "b.txt"), "new b");
        Directory.CreateDirectory("target");
        File.WriteAllText(Path.Combine("target", "a.txt"), "old a");
        // A read-only file in the target checks that the copy overwrites it, while the deeper
        // source folders have to be created during the copy.
        File.SetAttributes(Path.Combine("target", "a.txt"), FileAttributes.ReadOnly);

        WinRE.CopyFolder("source", "target", false);

        Assert.Equal("new a", File.ReadAllText(Path.Combine("target", "a.txt")));
        Assert.Equal("new b", File.ReadAllText(Path.Combine("target", "sub", "deeper", "b.txt")));
    }

    [Fact]
    public void CopyFolder_MissingSource_ThrowsUnlessErrorsAreIgnored()
    {
        Assert.Throws<DirectoryNotFoundException>(() => WinRE.CopyFolder("missing", "target", false));
        // With errors ignored, a missing source throws nothing and the target folder is still
        // created.
        WinRE.CopyFolder("missing", "target2", true);
        Assert.True(Directory.Exists("target2"));
    }

    [Fact]
    public void GetReParameter_ReadsTheWinreLocation()
    {
        // Written under this lowercase name, which is the file GetReParameter reads.
        const string reagent = @"c:\windows\system32\recovery\reagent.xml";
        File.WriteAllText(reagent, "<WindowsRE><WinreLocation path=\"\\Recovery\\WindowsRE\" id=\"305419896\" offset=\"1048576\" guid=\"{11111111-2222-3333-4444-555555555555}\"/></WindowsRE>");

        Assert.True(WinRE.GetReParameter(out ulong offset, out Guid guid, out uint id, out string? path));
        Assert.Equal((1048576ul, Guid.Parse("11111111-2222-3333-4444-555555555555"), 305419896u, @"\Recovery\WindowsRE"), (offset, guid, id, path));

        // Without the id attribute the read fails and the method returns false.
        File.WriteAllText(reagent, "<WindowsRE><WinreLocation path=\"\\Recovery\\WindowsRE\" offset=\"1048576\" guid=\"{11111111-2222-3333-4444-555555555555}\"/></WindowsRE>");
        Assert.False(WinRE.GetReParameter(out _, out _, out _, out _));
    }
}
