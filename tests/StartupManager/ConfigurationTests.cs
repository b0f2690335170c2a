/*
 * Tests command-line switch parsing, the XML form of the settings and their saving and loading
 * from a file, toggling of shown origins, and the full version string. Each test builds its own
 * objects; temporary files get random names and are deleted in finally blocks.
 */
using System.Xml.Linq;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Config;
using MelsaRa.StartupManager.LibEngine.Logic;
using MelsaRa.StartupManager.WinApp;
using MelsaRa.StartupManager.WinApp.Configuration;
using MelsaRa.StartupManager.WinApp.Logic;

namespace Tests.StartupManager;

public class ParametersTests
{
    [Fact]
    public void ParseParameters_SetsEverySwitchInAnyCase()
    {
        var parameters = new Parameters();

        // Switches match in any letter case, and the /Lang: value comes back lowercased ("DE" →
        // "de").
        Assert.True(parameters.ParseParameters(new[] { "/FORCE", "/IgnoreOS", "/admin", "/AsUser", "/Quiet", "/NOSRP", "/ExportLng", "/IgnoreReadOnlyCfg", "/Lang:DE" }));

        Assert.True(parameters.StartForced && parameters.IgnoreOS && parameters.Admin && parameters.AsUser && parameters.Quiet);
        Assert.True(parameters.NoSRP && parameters.ExportLanguage && parameters.IgnoreReadOnlyConfigFile);
        Assert.Equal("de", parameters.LangCode);
    }

    [Theory]
    [InlineData("/lang:")]
    [InlineData("/unknown")]
    public void ParseParameters_BadArgument_ReturnsFalseAndGoesOn(string badArgument)
    {
        var parameters = new Parameters();

        // An empty /lang: value or an unknown switch makes the result false. Parsing still goes
        // on, so the /force after it is applied.
        Assert.False(parameters.ParseParameters(new[] { badArgument, "/force" }));
        Assert.True(parameters.StartForced);
    }

    [Fact]
    public void ParseParameters_ExistingFile_IsTheImportFile()
    {
        // An argument naming an existing file becomes the import file. A random name keeps
        // parallel runs from colliding.
        var file = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():n}.xml");
        File.WriteAllText(file, "<x/>");
        try
        {
            var parameters = new Parameters();
            Assert.True(parameters.ParseParameters(new[] { file }));
            Assert.Equal(file, parameters.ImportFile);
        }
        finally
        {
            File.Delete(file);
        }
    }
}

public class SettingsTests
{
    [Fact]
    public void Settings_XmlRoundTrip_KeepsEveryValueUnderItsRootAndNamespace()
    {
        var settings = new Settings
        {
            Language = "de-DE",
            ComponentTypeEnabled = Settings.ComponentTypeEnabledDefault,
            FilterMicrosoftApps = true,
            ShowOrigins = new List<OriginType> { OriginType.Service },
            AppViewMode = Settings.AppViewModeEnum.dark,
        };
        var serializer = new XmlSerializer(typeof(Settings));
        var xml = new StringWriter();
        serializer.Serialize(xml, settings);

        var root = XDocument.Parse(xml.ToString()).Root!;
        // The root element must carry the expected name and namespace, or files written with other
        // root settings would not load.
        Assert.Equal(XName.Get("Settings", "https://www.melsara.com"), root.Name);

        var read = (Settings)serializer.Deserialize(new StringReader(xml.ToString()))!;
        Assert.Equal("de-DE", read.Language);
        Assert.Equal(Settings.ComponentTypeEnabledDefault, read.ComponentTypeEnabled);
        Assert.True(read.FilterMicrosoftApps);
        Assert.Equal(new[] { OriginType.Service }, read.ShowOrigins);
        Assert.Equal(Settings.AppViewModeEnum.dark, read.AppViewMode);
    }

    [Fact]
    public void LoadAndSave_DefaultsWithoutAFileAndReadBackWhatWasWritten()
    {
        var file = Path.Combine(Path.GetTempPath(), $"settings-{Guid.NewGuid():n}.xml");
        // Loading a file that does not exist returns default settings instead of throwing.
        var settings = Settings.Load(file);
        Assert.Equal(Settings.ComponentTypeEnabledDefault, settings.ComponentTypeEnabled);

        settings.FilterMicrosoftApps = true;
        // Save creates the file, so the cleanup in finally starts only after it.
        settings.Save(file);
        try
        {
            var read = Settings.Load(file);
            Assert.True(read.FilterMicrosoftApps);
            Assert.Equal(Settings.ComponentTypeEnabledDefault, read.ComponentTypeEnabled);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void EnableOriginToBeShow_TwiceChangesNothingMore()
    {
        var settings = new Settings();

        // Enabling an origin appends it at the end, and disabling removes it. Repeating either
        // call leaves the list as it was.
        settings.EnableOriginToBeShow(OriginType.Service, true);
        settings.EnableOriginToBeShow(OriginType.Service, true);
        settings.EnableOriginToBeShow(OriginType.Registry, false);
        settings.EnableOriginToBeShow(OriginType.Registry, false);

        Assert.Equal(new[] { OriginType.FileSystem, OriginType.WindowsApps, OriginType.Service }, settings.ShowOrigins);
        Assert.True(settings.IsOriginToBeShown(OriginType.Service));
        Assert.False(settings.IsOriginToBeShown(OriginType.Registry));
    }
}

public class GlobalsTests
{
    [Fact]
    public void VersionStringComplete_IsTheProductNameAndVersion()
    {
        // The complete string is a fixed product name, one space and Product.VersionString.
        Assert.Equal("ALRITRA StartupManager " + Product.VersionString, Globals.VersionStringComplete);
    }
}
