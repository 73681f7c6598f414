// Stand-in for ActiproSoftware.Windows, which no registry serves: only the members this program
// calls, written from those calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ActiproSoftware.Windows
{
    /// <summary>
    /// An ObservableCollection whose changes between BeginUpdate and EndUpdate are raised as one
    /// reset at EndUpdate.
    /// </summary>
    public class DeferrableObservableCollection<T> : ObservableCollection<T>
    {
        private bool isUpdating;

        public void BeginUpdate() => isUpdating = true;

        public void EndUpdate()
        {
            isUpdating = false;
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!isUpdating)
            {
                base.OnCollectionChanged(e);
            }
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (!isUpdating)
            {
                base.OnPropertyChanged(e);
            }
        }
    }
}
