/*
 * Declares two symbol states, Enabled and Disabled.
 */
namespace MelsaRa.StartupManager.WinApp.ViewModel
{
    public enum StartupModeSymbolType
    {
        Enabled,
        Disabled,
    }
}
