/*
 * Base view model for the file menu: a subclass supplies the load, save and save-as actions, and
 * this class turns them into commands and keeps the recent-file list. Load with no parameter sends
 * a FileBrowseMessageParam, and the chosen path comes back through ExecuteLoad. An
 * UpdateRecentFileListMessage from the default Messenger marks a file as just used, saves the
 * settings and rebuilds RecentFiles. Settings.RecentFiles is the stored list and RecentFiles is
 * only a sorted copy of it, so any change goes to the stored list first and then through
 * RefreshRecentFiles.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Racelogic.Core.Win;

namespace IndoorPositioningSystem.Files
{
    public enum FileActionType
    {
        None,
        Load,
        Save
    }

    /// <summary>
    /// Base of the file menu: load, save and save as, and the recent-file list that the settings
    /// keep.
    /// </summary>
    public abstract class ViewModel : ViewModelBase
    {
        private FileActionType fileAction = FileActionType.None;

        protected ViewModel(IRecentFiles settings)
        {
            Settings = settings;
            // The settings may give null; putting an empty List in its place lets later code read
            // Files without a null check.
            Settings.RecentFiles = Settings.RecentFiles ?? new List();
            RecentFiles = new ObservableCollection<RecentFile>();
            RefreshRecentFiles();

            Load = new RacelogicCommand(ExecuteLoadOrBrowse);
            Save = new RacelogicCommand(ExecuteSave, CanSave);
            SaveAs = new RacelogicCommand(ExecuteSaveAs, CanSaveAs);

            Messenger.Default.Register<UpdateRecentFileListMessage>(this, UpdateRecentFileList);
        }

        /// <summary>
        /// Loads the file or RecentFile given; with no parameter it asks for a file first.
        /// </summary>
        public ICommand Load { get; }

        public ICommand Save { get; }

        public ICommand SaveAs { get; }

        /// <summary>
        /// Pinned files first, then the most recently used.
        /// </summary>
        public ObservableCollection<RecentFile> RecentFiles { get; }

        public FileActionType FileAction
        {
            get => fileAction;
            set => Set(ref fileAction, value);
        }

        protected IRecentFiles Settings { get; }

        /// <summary>
        /// Puts the file first in the recent-file list and keeps the list.
        /// </summary>
        public void UpdateRecentFileList(UpdateRecentFileListMessage message)
        {
            // Names are compared ignoring case, so a path that differs only in letter case reuses
            // the existing entry instead of adding a duplicate.
            var file = Settings.RecentFiles.Files.FirstOrDefault(f => string.Equals(f.FileName, message.FileName, StringComparison.OrdinalIgnoreCase));
            if (file == null)
            {
                file = new RecentFile(message.FileName);
                Settings.RecentFiles.Files.Add(file);
            }
            file.UpdateLastAccessedInformation();
            // The list is saved before the refresh so that the stored list and the shown copy
            // match.
            Settings.Save();
            RefreshRecentFiles();
            // FileAction records whether the last recorded file operation was a load or a save.
            FileAction = message.IsLoad ? FileActionType.Load : FileActionType.Save;
        }

        protected abstract void ExecuteLoad(object param);

        protected abstract void ExecuteSave(object param);

        protected abstract void ExecuteSaveAs(object param);

        protected abstract bool CanSave(object param);

        protected abstract bool CanSaveAs(object param);

        protected abstract void OnFileSelected(string fileName);

        private void ExecuteLoadOrBrowse(object param)
        {
            if (param == null)
            {
                // The dialog opens in the user's documents folder with no filter, and the chosen
                // path goes straight to ExecuteLoad.
                Messenger.Default.Send(new FileBrowseMessageParam(Environment.GetFolderPath(Environment.SpecialFolder.Personal), null, ExecuteLoad, false, FileType.Configuration));
            }
            else
            {
                ExecuteLoad(param);
            }
        }

        private void RefreshRecentFiles()
        {
            RecentFiles.Clear();
            // Pinned files sort before unpinned ones, because true comes first in descending
            // order; within each group the latest LastAccessed comes first.
            foreach (var file in Settings.RecentFiles.Files.OrderByDescending(f => f.IsPinned).ThenByDescending(f => f.LastAccessed))
            {
                RecentFiles.Add(file);
            }
        }
    }
}
