/*
 * Holds one search result for a track: the URL its content comes from, its bitrate, size,
 * duration, rank and the provider it came from. All values are plain settable properties. Handlers
 * attached to PropertyChanged are kept in a private delegate field through explicit add and remove
 * accessors.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.PluginCommons;

namespace SolraVio.Downloader.ContentSearch
{
    public class ContentInfo : IContentInfo
    {
        #region Implementation of IContentInfo

        private PropertyChangedEventHandler _propertyChanged;

        public int Bitrate { get; set; }
        public string Url { get; set; }
        public ITrack Track { get; set; }

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }

        public object ProviderId { get; set; }
        public double Rank { get; set; }
        public long Size { get; set; }
        public TimeSpan Duration { get; set; }

        #endregion
    }
}
