/*
 * The list of entry view models shown in the main window, with its counts.
 */
using System.Collections.ObjectModel;
using System.Linq;
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.StartupManager.WinApp.ViewModel
{
    public class AutostartItemListVM : ObservableObject
    {
        public ObservableCollection<AutostartItemVM> Items { get; } = new ObservableCollection<AutostartItemVM>();

        public int ItemCount { get; private set; }

        public int SelectedCount { get; private set; }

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
