/*
 * Code-behind for the radio settings control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace IndoorPositioningSystem.SharedViews.Views
{
    public partial class RadioSettingsView : UserControl
    {
        public RadioSettingsView() => InitializeComponent();
    }
}
