using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;
using VPRS.ViewModels;

namespace VPRS
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Messenger.Default.Register<ClearComPortSelectionMessageParam>(this, _ => PortList.SelectedIndex = -1);
            // The live data parser fills the range chart's collection on the serial port's thread.
            BindingOperations.EnableCollectionSynchronization(Locator.Main.LiveData.RangeData, new object());
        }

        private ViewModelLocator Locator => (ViewModelLocator)DataContext;

        /// <summary>
        /// A click on the navigation list asks MainViewModel for the file page on Browse and for the
        /// configuration pages otherwise; its SetView refuses Configuration while there is none.
        /// </summary>
        private void ShowListedView(object sender, MouseButtonEventArgs e) =>
            Locator.Main.SetView.Execute(Locator.Navigation.CurrentView == NavigationViewType.Browse ? MainViewType.Files : MainViewType.Configuration);
    }
}
