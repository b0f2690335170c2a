/*
 * Resource manager that substitutes product placeholders into every string it returns.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Text;

namespace MelsaRa.StartupManager.WinApp.Properties
{
  public class CustomResourceManager : ResourceManager
  {
    public CustomResourceManager(string baseName, Assembly assembly) : base(baseName, assembly) { }

    /// <summary>
    /// Runs after the base lookup, so each localized string is rewritten; a missing resource stays
    /// null because ReplacePlaceholders passes null through.
    /// </summary>
    public override string GetString(string name, CultureInfo culture) => ReplacePlaceholders(base.GetString(name, culture));

    private static string ReplacePlaceholders(string textWithPlaceholders)
    {
      if (textWithPlaceholders != null)
      {
        textWithPlaceholders = textWithPlaceholders.Replace("#APPNAME#", ProductVersion.ProductName);
        textWithPlaceholders = textWithPlaceholders.Replace("#COPYRIGHT#", ProductVersion.Copyright);
        textWithPlaceholders = textWithPlaceholders.Replace("#HOMEURI#", ProductURI.HomeURI);
      }
      return textWithPlaceholders;
    }
  }
}
