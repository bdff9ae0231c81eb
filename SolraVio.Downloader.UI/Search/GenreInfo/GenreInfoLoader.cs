using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using SolraVio.Downloader.Logic.Models;
using SolraVio.Downloader.Logic.Search;
using SolraVio.Downloader.Logic.Threading;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.UI.Search.GenreInfo
{
    /// <summary>
    /// Loads the top artists of a genre from the Last.fm API (tag.gettopartists), each with the
    /// address of its largest picture. The request runs on a background task; the artists are added
    /// to the genre on the GUI thread.
    /// </summary>
    public class GenreInfoLoader : IGenreInfoLoader
    {
        #region Constants

        private const string TopArtistsParameterFormat = "method=tag.gettopartists&tag={0}&limit={1}";

        #endregion

        #region Fields

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly int _max;
        private readonly IRequestGenerator _requestGenerator;

        #endregion

        #region Constructors

        /// <summary>
        /// A loader that asks for at most max artists per genre.
        /// </summary>
        public GenreInfoLoader(int max)
        {
            _max = max;
            _requestGenerator = new LastFmRequestGenerator();
        }

        #endregion

        #region IGenreInfoLoader Members

        /// <summary>
        /// Starts loading the genre's top artists. A genre that is loading or already has artists
        /// is left as it is. A failed request leaves the genre without artists.
        /// </summary>
        public void LoadInfoFor(Genre genre)
        {
            if (genre.IsLoading || genre.TopArtists.Count > 0)
            {
                return;
            }

            genre.IsLoading = true;
            Task.Factory.StartNew(() =>
            {
                var artists = new List<Artist>();
                try
                {
                    artists = LoadTopArtists(genre.Name);
                }
                catch (Exception exception)
                {
                    _logger.WarnException("Top artists of genre '" + genre.Name + "' not loaded", exception);
                }

                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() =>
                {
                    foreach (var artist in artists)
                    {
                        genre.TopArtists.Add(artist);
                    }

                    genre.IsLoading = false;
                });
            });
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads an answer of the form {"topartists":{"artist":[{"name":..,"image":[{"#text":..,
        /// "size":..},..]},..]}}, whose images go from the smallest to the largest.
        /// </summary>
        private List<Artist> LoadTopArtists(string genreName)
        {
            string url = _requestGenerator.GenerateRequest(string.Format(TopArtistsParameterFormat, Uri.EscapeDataString(genreName), _max));
            JObject answer = JObject.Parse(WebHelper.GetAllWebContentAsText(url));

            var artists = new List<Artist>();
            foreach (JToken jsonArtist in answer["topartists"]["artist"])
            {
                var artist = new Artist(new SolraVio.Miscellaneous.Interface.Artist((string)jsonArtist["name"]));
                artist.CoverUrl = jsonArtist["image"]
                    .Select(image => (string)image["#text"])
                    .LastOrDefault(imageUrl => !string.IsNullOrEmpty(imageUrl));
                artists.Add(artist);
            }

            return artists;
        }

        #endregion
    }
}
