/*
 * Code-behind for the serial settings control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace IndoorPositioningSystem.SharedViews.Views
{
    public partial class SerialSettingsView : UserControl
    {
        public SerialSettingsView() => InitializeComponent();
    }
}
