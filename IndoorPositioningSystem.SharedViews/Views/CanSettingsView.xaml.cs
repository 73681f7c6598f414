/*
 * Code-behind for the CAN settings control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace IndoorPositioningSystem.SharedViews.Views
{
    public partial class CanSettingsView : UserControl
    {
        public CanSettingsView() => InitializeComponent();
    }
}
