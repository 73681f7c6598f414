using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;
using IndoorPositioningSystem.Files;
using Microsoft.Win32;
using Resources = VPRS.Properties.Resources;

namespace VPRS.ViewModels
{
    /// <summary>
    /// Answers the view models' messages with message boxes and file dialogs.
    /// </summary>
    public class MessageHandler
    {
        private readonly MainViewModel main;

        public MessageHandler(MainViewModel main)
        {
            this.main = main;
            Messenger.Default.Register<ShowWarningParam>(this, param => MessageBox.Show(param.Message, Resources.Warning, MessageBoxButton.OK, MessageBoxImage.Warning));
            Messenger.Default.Register<YesNoQueryMessageParam>(this, param => param.OnYesNoQuery?.Invoke(AskYesNo(param.Question)));
            Messenger.Default.Register<CheckConfigurationNotModifiedMessageParam>(this, CheckConfigurationNotModified);
            Messenger.Default.Register<FileBrowseMessageParam>(this, BrowseForFile);
        }

        private static bool AskYesNo(string question) => MessageBox.Show(question, Resources.Warning, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        /// <summary>
        /// Goes on, with the file name, when nothing is unsaved or the user agrees to lose it.
        /// </summary>
        private void CheckConfigurationNotModified(CheckConfigurationNotModifiedMessageParam param)
        {
            if (main.Configuration?.HasChanged != true || AskYesNo(Resources.DiscardChangesQuery))
            {
                param.OnContinue?.Invoke(param.FileName);
            }
        }

        private void BrowseForFile(FileBrowseMessageParam param)
        {
            FileDialog dialog = param.IsSave ? new SaveFileDialog() : (FileDialog)new OpenFileDialog();
            dialog.InitialDirectory = param.InitialDirectory;
            dialog.Filter = param.Filter ?? Resources.FileFilter;
            if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            {
                param.OnFileSelected?.Invoke(dialog.FileName);
            }
        }
    }
}
