/*
 * The main window: the last boot, the entries of the enabled origins as a list, one check box per
 * origin to show or hide it, and a toolbar acting on the selected entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.StartupManager.LibEngine.Logic;
using MelsaRa.StartupManager.WinApp.Configuration;
using MelsaRa.StartupManager.WinApp.Logic;
using MelsaRa.StartupManager.WinApp.Support;
using MelsaRa.StartupManager.WinApp.ViewModel;

namespace MelsaRa.StartupManager.WinApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// This is the object App holds. Check box changes are written into it, and App saves it on
        /// exit.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// The entries are read once, for the origins enabled at startup. Toggling an origin later
        /// only refilters this list and does not read the sources again. Successful deletes remove
        /// entries from it.
        /// </summary>
        private readonly List<AutostartItem> entries;
        private readonly AutostartItemListVM list = new AutostartItemListVM();

        public MainWindow(Settings settings)
        {
            this.settings = settings;
            // Only the origins in ComponentTypeEnabled are read. An origin left out here stays
            // empty even if its box is checked later.
            entries = AutostartItem.GetItems(settings.ComponentTypeEnabled);

            InitializeComponent();
            Title = Globals.VersionStringComplete;
            BootText.Text = string.Format(Properties.Resources.MainWindow_LastBoot, BootTime.StartTime, BootTime.Duration);
            NotepadButton.Visibility = Globals.AllowExportToNotepad ? Visibility.Visible : Visibility.Collapsed;

            // One box is created per OriginType except Unknown. Its label comes from the resource
            // named "OriginType_" plus the member, for example "OriginType_Service".
            foreach (var origin in Enum.GetValues<OriginType>().Where(origin => origin != OriginType.Unknown))
            {
                var box = new CheckBox
                {
                    Content = Properties.Resources.ResourceManager.GetString("OriginType_" + origin),
                    IsChecked = settings.IsOriginToBeShown(origin),
                    Margin = new Thickness(0, 0, 12, 0),
                };
                // Each click stores the box's state in settings, then rebuilds the view from the
                // cached entries.
                box.Click += (_, _) =>
                {
                    settings.EnableOriginToBeShow(origin, box.IsChecked == true);
                    list.Fill(entries, settings);
                };
                OriginPanel.Children.Add(box);
            }

            DataContext = list;
            // The list is filled once at construction, after the DataContext is set. Later fills
            // come from the check boxes.
            list.Fill(entries, settings);
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            ClipboardEx.CopyTo(list.GetSelectedText());
        }

        private void Notepad_Click(object sender, RoutedEventArgs e)
        {
            ClipboardEx.SendTextToNotepad(list.GetSelectedText());
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = Properties.Resources.SaveDialog_Filter };
            if (dialog.ShowDialog(this) == true)
                ClipboardEx.SendTextToFile(list.GetSelectedText(), dialog.FileName);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // ToList copies the selection first. Without the copy, removing from list.Items while
            // enumerating it would break the loop.
            foreach (var item in list.Items.Where(item => item.Selected).ToList())
            {
                // Only an entry whose Delete returned true leaves both the cache and the view. A
                // failed entry stays in the list, still selected.
                if (item.Delete())
                {
                    entries.Remove(item.AutostartItem);
                    list.Items.Remove(item);
                }
            }
            // The statistics are refreshed once, after all deletions.
            list.UpdateStats();
        }
    }
}
