/*
 * Builds the music browsing tabs, with a tags tab named "#" first and then one tab per default
 * genre, and reopens the tab chosen from the system settings. Changing CurrentGenre deactivates
 * the old tab and activates the new one. It also saves the new tab's name as the last shown tag
 * and asks the genre info loader to fetch data when the tab is a genre. Two commands, each created
 * on first use, store the picked artist or tag in bindable properties. Setting
 * IsNeedContinueSearching to true asks the current genre tab to append its next page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.UI.Contexts;
using SolraVio.Downloader.UI.Search.GenreInfo;
using SolraVio.Downloader.UI.ViewModels.Abstract;
using SolraVio.Downloader.UI.Tools;

namespace SolraVio.Downloader.UI.ViewModels
{
    /// <summary>
    /// List of genres for music search 
    /// </summary>
    public class GenresViewModel : UiSyncedViewModel
    {
        /// <summary>
        /// Tab name the CurrentGenre setter compares against to tell the tags tab from genre tabs
        /// and to compute IsTagTabActive.
        /// </summary>
        private const string TagsTabName = "#";

        /// <summary>
        /// Each entry becomes one GenreViewModel, in this order, placed after the tags tab.
        /// </summary>
        private static readonly string[] DefaultGenres = new[]
                                                {
                                                    "classical",
                                                    "electronic",
                                                    "hip hop",
                                                    "indie",
                                                    "jazz",                                                    
                                                    "metal",
                                                    "pop",
                                                    "r&b",
                                                    "rock"
                                                };

        private ITabViewModel _currentGenreViewModel;
        private IApplicationContext _applicationContext;
        private IGenreInfoLoader _genreInfoLoader;
        private DelegateCommand<String> _selectedArtistExecute;
        private DelegateCommand<String> _selectedTagExecute;
        private string _artistName;
        private string _tagName;
        private bool _isNeedContinueSearching;
        private bool _isTagTabActive;
        /// <summary>
        /// Init
        /// </summary>
        public GenresViewModel(IApplicationContext context)
            : base(context.GlobalContext.MainDispatcher)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            _applicationContext = context;
            _genreInfoLoader = _applicationContext.SearchContext.GenreInfoLoader;

            Genres =
                new ObservableCollection<ITabViewModel>(DefaultGenres.Select(x => new GenreViewModel(_applicationContext, new Genre(x))));

            // Inserting at index 0 makes Genres.First() the tags tab, which the first-run branch
            // and the fallback below rely on.
            Genres.Insert(0, new TagsViewModel(_applicationContext, TagsTabName));

            ITabViewModel newGenreViewModel = null;
            // Only an explicit false shows the tags tab, and the flag is then set to true so later
            // runs use LastShownMusicTag; a null flag also takes the else branch.
            if (_applicationContext.GlobalContext.SystemSettings.TagTabWasShown.HasValue
                && _applicationContext.GlobalContext.SystemSettings.TagTabWasShown.Value == false)
            {
                newGenreViewModel = Genres.First();
                _applicationContext.GlobalContext.SystemSettings.TagTabWasShown = true;
            }
            else
            {
                newGenreViewModel = Genres.FirstOrDefault(
                    x => x.Name == _applicationContext.GlobalContext.SystemSettings.LastShownMusicTag);
            }
             
            // If LastShownMusicTag matches no tab name, for example a null value, FirstOrDefault
            // yields null and the tags tab at index 0 is opened instead.
            if (newGenreViewModel != null)
            {
                CurrentGenre = newGenreViewModel;
            }
            else
            {
                CurrentGenre = Genres.First();
            }
        }

        public ObservableCollection<ITabViewModel> Genres { get; private set; }

        public ITabViewModel CurrentGenre
        {
            get
            {
                return _currentGenreViewModel;
            }

            set
            {
                // Assigning the same tab again returns early, so nothing is reloaded, saved or
                // notified.
                if (_currentGenreViewModel == value)
                {
                    return;
                }

                if (_currentGenreViewModel != null)
                {
                    _currentGenreViewModel.IsActive = false;
                }

                _currentGenreViewModel = value;

                IsTagTabActive = _currentGenreViewModel != null && _currentGenreViewModel.Name == TagsTabName;

                if (_currentGenreViewModel != null)
                {
                    // GetInfoForCurrentGenreValue casts CurrentGenre to GenreViewModel, so this
                    // check keeps the tags tab out of that path.
                    if (_currentGenreViewModel.Name != TagsTabName)
                    {
                        GetInfoForCurrentGenreValue();
                    }

                    _currentGenreViewModel.IsActive = true;

                    // Saving the name here is what lets the constructor reopen this tab on the
                    // next run.
                    _applicationContext.GlobalContext.SystemSettings.LastShownMusicTag = _currentGenreViewModel.Name;
                }
                NotifyPropertyChanged("CurrentGenre");
            }
        }

        public string ArtistName
        {
            get
            {
                return _artistName;
            }
            set
            {
                // Notifies on every assignment, even when the value is unchanged.
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string TagName
        {
            get
            {
                return _tagName;
            }
            set
            {
                _tagName = value;
                NotifyPropertyChanged("TagName");
            }
        }

        public bool IsNeedContinueSearching
        {
            get { return _isNeedContinueSearching; }
            set
            {
                // Because of this guard, paging happens only when the flag goes from false to
                // true, so it has to be set back to false before the next page can be requested.
                if (_isNeedContinueSearching == value)
                {
                    return;
                }
                _isNeedContinueSearching = value;

                // Only genre tabs page; on the tags tab the flag still changes and is notified,
                // but nothing is appended.
                if (_isNeedContinueSearching && CurrentGenre is GenreViewModel)
                {
                    ((GenreViewModel)CurrentGenre).AppendNextPage();
                }
                NotifyPropertyChanged("IsNeedContinueSearching");
            }
        }

        public bool IsTagTabActive
        {
            get
            {
                return _isTagTabActive;
            }
            set
            {
                _isTagTabActive = value;
                NotifyPropertyChanged("IsTagTabActive");
            }
        }

        public ICommand SelectedArtistCommand
        {
            get
            {
                // Created on first access and then cached, so every binding gets the same command
                // instance.
                if (_selectedArtistExecute == null)
                {
                    _selectedArtistExecute = new DelegateCommand<string>(SelectedArtistExecute);
                }
                return _selectedArtistExecute;
            }
        }

        /// <summary>
        /// Command target; passes the string given by the command into ArtistName, which notifies
        /// bindings.
        /// </summary>
        private void SelectedArtistExecute(string artistName)
        {
            ArtistName = artistName;
        }

        public ICommand SelectedTagCommand
        {
            get
            {
                if (_selectedTagExecute == null)
                {
                    _selectedTagExecute = new DelegateCommand<string>(SelectedTagExecute);
                }
                return _selectedTagExecute;
            }
        }

        /// <summary>
        /// Command target; passes the string given by the command into TagName, which notifies
        /// bindings.
        /// </summary>
        private void SelectedTagExecute(string tagName)
        {
            TagName = tagName;
        }

        /// <summary>
        /// Casts without a type check; the CurrentGenre setter calls this only when the tab name is
        /// not "#", and passes the genre model to the loader.
        /// </summary>
        private void GetInfoForCurrentGenreValue()
        {
            var genre = (GenreViewModel)CurrentGenre;
            _genreInfoLoader.LoadInfoFor(genre.GenreModel);
        }
    }
}
