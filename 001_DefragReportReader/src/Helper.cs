using System;
using Microsoft.Win32;

/// <summary>
/// Reads the installed product's settings from HKLM under one base key, preferring one product GUID
/// subkey over the other.
/// </summary>
public static class Helper
{
    private const string DefragBaseRegKey = @"SOFTWARE\ALRITRA\ALRITRA Defrag";


    /// <summary>
    /// Getting the language of the installed product.
    /// </summary>
    /// <returns>Language of registry key 'InstalledProductLanguage'</returns>
    public static string? GetBriraTecLanguage()
    {
        RegistryKey? defragKeyX64 = null;

        try
        {

            // The null-forgiving operator only silences the compiler; OpenSubKey still returns
            // null when the key is absent, so the fallback below can run.
            defragKeyX64 = Registry.LocalMachine.OpenSubKey(DefragBaseRegKey + @"\{372806CA-AE32-4A49-9CC1-EF9E3AB28D5C}")!;

            //If not found, try x32 then
            defragKeyX64 ??= Registry.LocalMachine.OpenSubKey(DefragBaseRegKey + @"\{1262E82C-9C97-4EF8-872F-60CC38AEA7CB}")!;

            // A missing key or missing value throws here, and the catch turns that into a null
            // result instead of a language code.
            string professionalLanguage = defragKeyX64.GetValue("InstalledProductLanguage")! as string;
            // Only "GER" in any letter case maps to "de"; every other stored value, including an
            // empty string, maps to "en".
            return professionalLanguage.Equals("GER", StringComparison.InvariantCultureIgnoreCase) ? "de" : "en";

        }
        catch
        {
            return null;
        }
        finally
        {
            defragKeyX64?.Close();
        }
    }

    /// <summary>
    /// Get the language of the installed product.
    /// </summary>
    /// <returns>Language of registry key 'InstalledProductLanguage'</returns>
    public static string? GetLanguage()
    {
        try
        {
            // GetProductProperty can return null, in which case Equals throws and the catch falls
            // through to the "en-US" default below.
            string professionalLanguage = (GetProductProperty("InstalledProductLanguage") as string)!;
            return professionalLanguage.Equals("GER", StringComparison.InvariantCultureIgnoreCase) ? "de-DE" : "en-US";

        }
        catch
        {
            //nothing
        }

        // Reached only when reading the language failed, so callers always get a culture name,
        // never null.
        return "en-US";
    }

    /// <summary>
    /// Get a value from the product's registry key.
    /// </summary>
    /// <param name="property">Name of the value from the registry key</param>
    /// <returns>Data from the value</returns>
    public static object? GetProductProperty(string property)
    {
        // Both keys are opened up front and closed when the method returns.
        using RegistryKey? defragKeyX64 = Registry.LocalMachine.OpenSubKey(DefragBaseRegKey + @"\{372806CA-AE32-4A49-9CC1-EF9E3AB28D5C}");
        using RegistryKey? defragKeyX32 = Registry.LocalMachine.OpenSubKey(DefragBaseRegKey + @"\{1262E82C-9C97-4EF8-872F-60CC38AEA7CB}");

        //If x32 on x64, and defrag installed as x32, do not read from x64 key
        if (defragKeyX32 != null)
            return defragKeyX32.GetValue(property);


        // Null when neither product key exists or the value is absent.
        return defragKeyX64?.GetValue(property);
    }


    /// <summary>
    /// Get a value from the version specific key
    /// </summary>
    /// <param name="property">Name of the value from the registry key</param>
    /// <returns>Data from the value</returns>
    public static object? GetProductVersionProperty(string property)
    {
        var edition = GetProductEdition();

        // The version key path is built from the edition, so a null edition yields a path ending
        // in the "29" key itself; a missing key throws NullReferenceException here.
        using RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(DefragBaseRegKey + @"\29\" + edition)!;
        return versionKey.GetValue(property);
    }


    /// <summary>
    /// Get a value from the global registry key
    /// </summary>
    /// <param name="property">Name of the value from the registry key</param>
    /// <returns>Data from the value</returns>
    public static object? GetProductGlobalProperty(string property)
    {
        // Throws when the base key is absent instead of returning null.
        using RegistryKey globalKey = Registry.LocalMachine.OpenSubKey(DefragBaseRegKey)!;
        return globalKey.GetValue(property);
    }

    /// <summary>
    /// Get the installation directory of the product
    /// </summary>
    /// <returns>Returns the path of the installation directory</returns>
    public static string? GetProductDirectory()
    {
        return GetProductProperty("InstallLocation") as string;
    }

    /// <summary>
    /// Get Installed Edition
    /// </summary>
    /// <returns>Professional or Workstation or Server or TestEdition</returns>
    public static string? GetProductEdition()
    {
        return GetProductProperty("InstalledProductEdition") as string;
    }

    /// <summary>
    /// Get the build version for the product. e.g. "4.0.191"
    /// </summary>
    /// <returns>Returns the build version. </returns>
    public static string? GetProductVersion()
    {
        return GetProductVersionProperty("Version") as string;
    }

    /// <summary>
    /// Get product's Affiliate ID
    /// </summary>
    /// <returns></returns>
    public static string? GetAffiliateID()
    {
        return GetProductGlobalProperty("AffiliateID") as string;
    }

}
