namespace IndoorPositioningSystem.Files
{
    /// <summary>
    /// A file that was loaded (IsLoad) or saved, to go first in the recent-file list.
    /// </summary>
    public struct UpdateRecentFileListMessage
    {
        public string FileName;
        public bool IsLoad;

        public UpdateRecentFileListMessage(string fileName, bool isLoad)
        {
            FileName = fileName;
            IsLoad = isLoad;
        }
    }
}
