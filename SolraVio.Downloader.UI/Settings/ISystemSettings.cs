/*
 * Application-level settings; the nullable flags let callers tell an unset value from false, as
 * the download context does for IsYoutubeContentEnabled.
 */
namespace SolraVio.Downloader.UI.Settings
{
    public interface ISystemSettings
    {
        #region Properties
        bool? IsYoutubeContentEnabled { get; set; }
        string LastShownMusicTag { get; set; }
        bool? TagTabWasShown { get; set; }
        #endregion
    }
}
