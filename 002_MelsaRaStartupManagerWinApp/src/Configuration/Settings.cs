/*
 * User settings serialized as XML under a Settings root, holding window position, language,
 * enabled component types, a filter flag, the set of origins to show and the view mode. The show
 * and hide methods keep ShowOrigins free of duplicates by checking membership before adding or
 * removing.
 */
using MelsaRa.StartupManager.LibEngine.Logic;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;


namespace MelsaRa.StartupManager.WinApp.Configuration
{

  [XmlRoot("Settings", Namespace = "https://www.melsara.com")]
  public class Settings
  {
    public string WindowPosition { get; set; }
    public string Language { get; set; }
    public List<OriginType> ComponentTypeEnabled { get; set; }
    public bool FilterMicrosoftApps { get; set; }
    /// <summary>
    /// XmlSerializer skips read-only fields, so these thresholds are always 40 and 60 and are never
    /// read from the settings file.
    /// </summary>
    public readonly double FillLevelForWarningInPercent = 40;
    public readonly double FillLevelForCriticalInPercent = 60;

    [XmlIgnore]
    // WindowsApps are handled as Registry by startupmanager
    public static List<OriginType> ComponentTypeEnabledDefault => 
      new List<OriginType>() { OriginType.Registry, OriginType.FileSystem, OriginType.TaskScheduler, OriginType.Service };


    // we need OriginWindowsApps because WindowsApps are handled as registry settings
    [XmlIgnore]
    public List<OriginType> ShowOrigins { get; set; } = new List<OriginType>
    {
      OriginType.Registry, OriginType.FileSystem, OriginType.WindowsApps
    };

    /// <summary>
    /// ShowOrigins as stored: XmlSerializer would add a read list's items to the default list,
    /// while an array is replaced.
    /// </summary>
    [XmlArray(nameof(ShowOrigins))]
    public OriginType[] ShowOriginsStored
    {
      get => ShowOrigins.ToArray();
      set => ShowOrigins = new List<OriginType>(value);
    }

    /// <summary>
    /// Reads the settings file; without one the defaults apply, with the default component types.
    /// </summary>
    public static Settings Load(string filePath)
    {
      if (!File.Exists(filePath))
        return new Settings { ComponentTypeEnabled = ComponentTypeEnabledDefault };

      using var stream = File.OpenRead(filePath);
      return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
    }

    public void Save(string filePath)
    {
      using var stream = File.Create(filePath);
      new XmlSerializer(typeof(Settings)).Serialize(stream, this);
    }

    public bool IsOriginToBeShown(OriginType origin)
    {
      return ShowOrigins.Contains(origin);
    }

    /// <summary>
    /// True adds the origin only if absent and false removes it only if present, so repeating a
    /// call with the same arguments changes nothing.
    /// </summary>
    public void EnableOriginToBeShow(OriginType origin, bool enable)
    {
      if (enable)
      {
        AddOriginToShow(origin);
        return;
      }

      RemoveOriginToShow(origin);
    }

    private void AddOriginToShow(OriginType origin)
    {
      if (!IsOriginToBeShown(origin))
        ShowOrigins.Add(origin);
    }

    private void RemoveOriginToShow(OriginType origin)
    {
      if (IsOriginToBeShown(origin))
        ShowOrigins.Remove(origin);
    }

    public enum AppViewModeEnum
    {
      system = 0,
      light = 1,
      dark = 2,
    }

    /// <summary>
    /// Holds system, value 0, unless set otherwise or read from the file.
    /// </summary>
    public AppViewModeEnum AppViewMode { get; set; }
  }

}
