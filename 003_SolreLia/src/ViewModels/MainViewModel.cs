/*
 * A view model with a single bindable flag that controls whether the patch detail is visible, and
 * that raises PropertyChanged when the flag changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolreLia.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        private bool _isPatchDetailVisible;
        public bool IsPatchDetailVisible
        {
            get => _isPatchDetailVisible;
            set
            {
                // Setting the same value again raises no notification.
                if (_isPatchDetailVisible == value)
                    return;
                _isPatchDetailVisible = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so setters can call this
        /// without passing it.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
