using System;

namespace IndoorPositioningSystem.Files
{
    public enum FileType
    {
        Configuration
    }

    /// <summary>
    /// Asks for an open or save file dialog; the callback receives the chosen path.
    /// </summary>
    public struct FileBrowseMessageParam
    {
        public string InitialDirectory;
        public string Filter;
        public Action<string> OnFileSelected;
        public bool IsSave;
        public FileType FileType;

        public FileBrowseMessageParam(string initialDirectory, string filter, Action<string> onFileSelected, bool isSave, FileType fileType)
        {
            InitialDirectory = initialDirectory;
            Filter = filter;
            OnFileSelected = onFileSelected;
            IsSave = isSave;
            FileType = fileType;
        }
    }
}
