/*
 * Base for view models that raise PropertyChanged. Raising with no subscribers does nothing, and
 * CallerMemberName supplies the caller's name when none is passed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalreVan.WinzorClientStartup
{
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }    
}
