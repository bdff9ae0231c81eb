/*
 * A genre entry whose top artists are filled by GetInfo; IsSearching and the two events report
 * progress, and property changes are announced for binding.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using SolraVio.Miscellaneous.Interface;

namespace SolraVio.Downloader.UI.Search.GenreInfo
{
    public interface IGenreInfoItem : INotifyPropertyChanged
    {
        #region Properties
        string Name { get; }
        ObservableCollection<Artist> TopArtists { get; set; }
        bool IsSearching { get; set; }
        #endregion

        #region Events
        event EventHandler Completed;
        event EventHandler ErrorOccurred;
        #endregion

        #region Methods
        void GetInfo();
        #endregion
    }
}
