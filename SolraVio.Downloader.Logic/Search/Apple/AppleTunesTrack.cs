/*
 * Extends the shared Track model with a track number and a country. Each setter raises a change
 * notification only when the value actually differs.
 */
using SolraVio.Downloader.InfoSearch.Models;

namespace SolraVio.Downloader.Logic.Search.Apple
{
    public class AppleTunesTrack : Track
    {
        private int _trackNumber;
        private string _country;

        public int TrackNumber
        {
            get { return _trackNumber; }
            set
            {
                if (_trackNumber == value) return;
                _trackNumber = value;
                OnPropertyChanged("TrackNumber");
            }
        }

        /// <summary>
        /// Collected by the searcher's album Initialize and passed to the provider.
        /// </summary>
        public string Country
        {
            get { return _country; }
            set
            {
                if (_country == value) return;
                _country = value;
                OnPropertyChanged("Country");
            }
        }
    }
}
