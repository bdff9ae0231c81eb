/*
 * Contract for fetching an entry's track as a LocalEntry, while exposing progress through change
 * notification.
 */
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using System.ComponentModel;

namespace SolraVio.Downloader.YoutubeContentSearcher.Fingerprints
{
    public interface ITrackProvider : INotifyPropertyChanged
    {
        #region Methods

        LocalEntry ObtainTrack(IEntry entry);

        #endregion

        #region Properties

        double Progress { get; }

        #endregion
    }
}
