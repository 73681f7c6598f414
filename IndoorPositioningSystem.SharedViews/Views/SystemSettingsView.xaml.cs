/*
 * Code-behind for the system settings control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace IndoorPositioningSystem.SharedViews.Views
{
    public partial class SystemSettingsView : UserControl
    {
        public SystemSettingsView() => InitializeComponent();
    }
}
