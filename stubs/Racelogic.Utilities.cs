// Stand-in for the maker's Racelogic.Utilities library, which no registry serves: only the members
// this program calls, written from those calls.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Racelogic.Utilities
{
    /// <summary>
    /// INotifyPropertyChanged base; a raise without a name takes the calling member's name.
    /// </summary>
    public abstract class BasePropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
