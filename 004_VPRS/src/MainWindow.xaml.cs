using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;

namespace VPRS
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Messenger.Default.Register<ClearComPortSelectionMessageParam>(this, _ => PortList.SelectedIndex = -1);
        }
    }
}
