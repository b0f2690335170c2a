using System.Windows;

namespace MelsaRa.StartupManager.WinApp
{
    public partial class App : Application
    {
    }
}
