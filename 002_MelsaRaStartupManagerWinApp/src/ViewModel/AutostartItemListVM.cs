/*
 * The list of entry view models shown in the main window, with its counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.StartupManager.LibEngine.Logic;
using MelsaRa.StartupManager.WinApp.Configuration;

namespace MelsaRa.StartupManager.WinApp.ViewModel
{
    public class AutostartItemListVM : ObservableObject
    {
        public ObservableCollection<AutostartItemVM> Items { get; } = new ObservableCollection<AutostartItemVM>();

        public int ItemCount { get; private set; }

        public int SelectedCount { get; private set; }

        /// <summary>
        /// Shows the entries whose origin is to be shown, less Microsoft's own when they are
        /// filtered out.
        /// </summary>
        public void Fill(IEnumerable<AutostartItem> entries, Settings settings)
        {
            Items.Clear();
            foreach (var entry in entries)
            {
                var item = new AutostartItemVM(this, entry);
                if (settings.IsOriginToBeShown(item.Origin) && !(settings.FilterMicrosoftApps && item.IsMicrosoftApp))
                    Items.Add(item);
            }
            UpdateStats();
        }

        /// <summary>
        /// The details of the selected entries, one block each, with the contents lined up.
        /// </summary>
        public string GetSelectedText()
        {
            var blocks = Items.Where(item => item.Selected).Select(item =>
            {
                var infos = item.GetInfos() ?? new List<AutostartItemVM.Info>();
                int width = infos.Select(info => info.Label.Length).DefaultIfEmpty().Max();
                return string.Join(Environment.NewLine, infos.Select(info => info.IsValid ? info.GetClipboardText(width - info.Label.Length) : string.Empty));
            });
            return string.Join(Environment.NewLine + Environment.NewLine, blocks);
        }

        /// <summary>
        /// Recounts after the list or a selection changed.
        /// </summary>
        public void UpdateStats()
        {
            ItemCount = Items.Count;
            SelectedCount = Items.Count(item => item.Selected);
            RaisePropertyChanged(nameof(ItemCount));
            RaisePropertyChanged(nameof(SelectedCount));
        }
    }
}
