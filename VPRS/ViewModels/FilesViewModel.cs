using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using IndoorPositioningSystem;
using IndoorPositioningSystem.Files;
using Racelogic.Core.Win;

namespace VPRS.ViewModels
{
    /// <summary>
    /// This is the ViewModel for the file menu items for the application
    /// </summary>
    public class FilesViewModel : ViewModel
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FilesViewModel"/> class
        /// </summary>
        /// <param name="settings">The settings class which saves the last files saved/loaded</param>
        public FilesViewModel(IRecentFiles settings)
            : base(settings)
        {
            CreateNew = new RacelogicCommand(ExecuteCreateNew, CanCreateNew);
            // This command reuses ExecuteSave, so it sends SaveSiteMessageParam(false), but its
            // enabled state uses the save-as check (CanSaveSettings(true)).
            SaveSiteAlt = new RacelogicCommand(ExecuteSave, CanSaveAlt);
        }
        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Gets the command for the create new menu item
        /// </summary>
        public ICommand CreateNew { get; private set; }

        /// <summary>
        /// Gets the command for the save alt menu item, which saves the current configuration
        /// </summary>
        public ICommand SaveSiteAlt { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// Execute the load file menu item command
        /// </summary>
        /// <param name="param">This is the file name of the file which should be loaded</param>
        protected override void ExecuteLoad(object param)
        {
            var file = param as RecentFile;
            if (file != null)
            {
                // A recent-file entry goes through the unsaved-changes check without an existence
                // test. A missing file is reported later by OnFileSelected as a warning.
                Messenger.Default.Send<CheckConfigurationNotModifiedMessageParam>(new CheckConfigurationNotModifiedMessageParam(file.FileName, OnFileSelected));
            }
            else
            {
                // A plain string path is only acted on if the file exists. Any other parameter
                // type, or a missing path, is silently ignored.
                var paramString = param as string;
                if (paramString != null)
                {
                    if (System.IO.File.Exists(paramString))
                    {
                        Messenger.Default.Send<CheckConfigurationNotModifiedMessageParam>(new CheckConfigurationNotModifiedMessageParam(paramString, OnFileSelected));
                    }
                }
            }
        }

        /// <summary>
        /// This will send an empty settings object to the settings when create new file is selected
        /// </summary>
        /// <param name="param">This is the file name of the file which should be loaded - an empty string for create new</param>
        internal void OnCreateNewConfiguration(string param)
        {
            // A fresh ConfigurationSettings replaces the current configuration, and FileAction is
            // then set to Load as if a file had been opened.
            Messenger.Default.Send<ConfigurationSettings>(new ConfigurationSettings());
            FileAction = FileActionType.Load;
        }

        /// <summary>
        /// Determines whether the create new menu item can execute
        /// </summary>
        /// <param name="param">The parameter of the menu item</param>
        /// <returns>True always as this can always be executed</returns>
        private bool CanCreateNew(object param) => true;

        /// <summary>
        /// Determines whether the save menu item can execute
        /// </summary>
        /// <param name="param">The parameter of the menu item</param>
        /// <returns>True if the settings can be saved</returns>
        protected override bool CanSave(object param)
        {
            return CanSaveSettings(false);
        }

        /// <summary>
        /// Determines whether the save as menu item can execute
        /// </summary>
        /// <param name="param">The parameter of the menu item</param>
        /// <returns>True if the settings can be saved under a new name</returns>
        protected override bool CanSaveAs(object param) => CanSaveSettings(true);

        /// <summary>
        /// Execute the save file menu item command
        /// </summary>
        /// <param name="param">The file name to save the file to</param>
        protected override void ExecuteSave(object param)
        {
            Messenger.Default.Send<SaveSiteMessageParam>(new SaveSiteMessageParam(false, null));
        }

        /// <summary>
        /// Execute the save as file menu item command
        /// </summary>
        /// <param name="param">The file name to save the file to</param>
        protected override void ExecuteSaveAs(object param)
        {
            Messenger.Default.Send<SaveSiteMessageParam>(new SaveSiteMessageParam(true, null));
        }

        /// <summary>
        /// This is sent to the file load/save to show the file is selected
        /// </summary>
        /// <param name="fileName">This is the file name as a string</param>
        protected override void OnFileSelected(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    // A null result or an exception from loading leaves the current configuration,
                    // the recent list and FileAction unchanged.
                    ConfigurationSettings config = ConfigurationSettings.LoadConfigurationFile(fileName);
                    if (config != null)
                    {
                        // The recent list is only updated after a successful load, so files that
                        // fail to parse never enter it.
                        UpdateRecentFileList(new UpdateRecentFileListMessage(fileName, true));
                        Messenger.Default.Send<ConfigurationSettings>(config);
                        FileAction = FileActionType.Load;
                    }
                }
                catch (Exception )
                {
                }
            }
            else
            {
                // The missing path is appended in brackets so the user can tell which entry
                // failed.
                Messenger.Default.Send<ShowWarningParam>(new ShowWarningParam(VPRS.Properties.Resources.FileNotFound + Environment.NewLine + "(" + fileName + ")"));
            }
        }

        /// <summary>
        /// Determines whether the save alt menu item can execute
        /// </summary>
        /// <param name="param">The parameter of the menu item</param>
        /// <returns>True if the settings can be saved and false if they cannot</returns>
        private bool CanSaveAlt(object param) => CanSaveSettings(true);
        #endregion Methods

        /// <summary>
        /// Save and save as both ask the configuration owner through a CanSaveSiteMessageParam and read
        /// the answer from its callback. The result stays false unless a recipient handles the
        /// message synchronously, so with no listener saving is disabled.
        /// </summary>
        private bool CanSaveSettings(bool isSaveAs)
        {
            bool result = false;
            Messenger.Default.Send<CanSaveSiteMessageParam>(new CanSaveSiteMessageParam(isSaveAs, (x) => { result = x; }));
            return result;
        }

        private void ExecuteCreateNew(object par)
        {
            // Passing an empty file name makes the modified check call OnCreateNewConfiguration.
            // It only proceeds if the recipient invokes the callback, so unsaved changes can block
            // creating a new file.
            Messenger.Default.Send<CheckConfigurationNotModifiedMessageParam>(new CheckConfigurationNotModifiedMessageParam(string.Empty, OnCreateNewConfiguration));
        }
    }
}
