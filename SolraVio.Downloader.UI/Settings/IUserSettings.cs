/*
 * Per-user preferences such as the save folder, speed limit, volume, theme and culture;
 * DefaultGlobalContext supplies a registry-backed implementation.
 */
namespace SolraVio.Downloader.UI.Settings
{
    public interface IUserSettings
    {
        #region Properties
        string SaveToFolder { get; set; }
        bool IsSaveToFolderAutomatically { get; set; }
        bool IsCreateDirectoryStructureForAlbum { get; set; }
        int LimitOfSpeedDownload { get; set; }
        double VolumeLevel { get; set; }
        string ColorTheme { get; set; }
        string Culture { get; set; }
        bool HasAnyDownloadsCompleted { get; set; }
        #endregion
    }
}
