namespace MelsaRa.StartupManager.WinApp.Logic
{
    /// <summary>
    /// The detail fields of an entry; each member but Separator is named exactly as the
    /// AutostartItemVM property that GetInfos reads by reflection.
    /// </summary>
    public enum ProfileItemKey
    {
        Separator,
        Name,
        VersionText,
        ComponentTypeText,
        PlatformText,
        Publisher,
        InstalledDate,
        FileSizeApp,
        FileSizeData,
        RegistryKeyPath,
        RegistryValue,
        InstalledLocation,
        ArgumentsLine,
        StatusText,
    }
}
