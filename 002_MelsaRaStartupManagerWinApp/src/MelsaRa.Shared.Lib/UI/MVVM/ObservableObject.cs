using System.ComponentModel;

namespace MelsaRa.Shared.Lib.UI.MVVM
{
    /// <summary>
    /// Base class of the view models: tells bindings when a property changed.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
