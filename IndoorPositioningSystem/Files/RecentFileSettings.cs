using System.Configuration;

namespace IndoorPositioningSystem.Files
{
    public interface IRecentFiles
    {
        List RecentFiles { get; set; }

        void Save();
    }

    /// <summary>
    /// Keeps the recent-file list in the user's settings between runs.
    /// </summary>
    public sealed class RecentFileSettings : ApplicationSettingsBase, IRecentFiles
    {
        [UserScopedSetting]
        [SettingsSerializeAs(SettingsSerializeAs.Binary)]
        public List RecentFiles
        {
            get => (List)this[nameof(RecentFiles)];
            set => this[nameof(RecentFiles)] = value;
        }
    }
}
