/*
 * Lets the user pick a service's start mode; OK closes the dialog with true and StartupMode
 * holds the pick.
 */
using System.Collections.Generic;
using System.Windows;
using MelsaRa.StartupManager.LibEngine.Logic;

namespace MelsaRa.StartupManager.WinApp.UI.Dialogs
{
    public partial class ChangeStartupDialog : Window
    {
        public ChangeStartupDialog()
        {
            InitializeComponent();
            // Offers six choices; Automatic combined with Delayed is its own entry, labeled by
            // filling the delayed template with the Automatic text.
            StartupModeList.ItemsSource = new Dictionary<StartupModeType, string>
            {
                { StartupModeType.Boot, Properties.Resources.AutostartItem_StartupMode_Boot },
                { StartupModeType.System, Properties.Resources.AutostartItem_StartupMode_System },
                { StartupModeType.Automatic, Properties.Resources.AutostartItem_StartupMode_Automatic },
                { StartupModeType.Automatic | StartupModeType.Delayed, string.Format(Properties.Resources.AutostartItem_StartupMode_Delayed_Template, Properties.Resources.AutostartItem_StartupMode_Automatic) },
                { StartupModeType.Manual, Properties.Resources.AutostartItem_StartupMode_Manual },
                { StartupModeType.Disabled, Properties.Resources.AutostartItem_StartupMode_Disabled },
            };
        }

        public string ServiceName
        {
            get => ServiceNameText.Text;
            set => ServiceNameText.Text = value;
        }

        public StartupModeType StartupMode
        {
            // Needs a selected entry; with none, SelectedValue is null and the cast to the enum
            // throws.
            get => (StartupModeType)StartupModeList.SelectedValue;
            set => StartupModeList.SelectedValue = value;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
    }
}
