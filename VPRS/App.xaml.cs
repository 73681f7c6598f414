/*
 * On exit, the view models are released through ViewModelLocator.Cleanup.
 */
using System.Windows;
using VPRS.ViewModels;

namespace VPRS
{
    public partial class App : Application
    {
        private void OnExit(object sender, ExitEventArgs e) => ViewModelLocator.Cleanup();
    }
}
