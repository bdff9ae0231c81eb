using System.Collections.ObjectModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.Logic.History
{
    /// <summary>
    /// The collection is observable so views refresh as downloads are added or removed.
    /// </summary>
    public interface IHistoryStorage
    {
        /// <summary>
        /// Collection of downloaded tracks, sorted by date time
        /// </summary>
        ObservableCollection<ITrack> Tracks { get; }

        /// <summary>
        /// Adding track
        /// </summary>
        /// <param name="track">track</param>
        /// <param name="contentInfo">content info, used to download track to file</param>
        /// <param name="path">file path, corresponding to track</param>
        void Add(ITrack track, IContentInfo contentInfo, string path);

        /// <summary>
        /// Removing track from storage, including deletion of corresponding file.
        /// </summary>
        /// <param name="track">track</param>
        void Remove(ITrack track);

        /// <summary>
        /// Find track in storage
        /// </summary>
        /// <param name="track">track to find</param>
        /// <returns>found track info</returns>
        LocalContentInfo Find(ITrack track);
    }
}
