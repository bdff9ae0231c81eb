namespace SolraVio.Downloader.UI.Search
{
    /// <summary>
    /// Describes a search for the usage statistics and tells the search whether its text is an
    /// artist whose top tracks are wanted.
    /// </summary>
    public class SearchStatisticsInfo
    {
        #region Fields

        private readonly StartedBy _startedBy;
        private readonly string _text;
        private readonly ItWas _itWas;

        #endregion

        #region Constructors

        /// <summary>
        /// A search of text, started as startedBy says; topArtist marks the text as an artist name
        /// whose top tracks are searched.
        /// </summary>
        public SearchStatisticsInfo(StartedBy startedBy, string text, ItWas itWas, bool topArtist)
        {
            _startedBy = startedBy;
            _text = text;
            _itWas = itWas;
            Suggestion = topArtist ? text : null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The artist name of a top-artist search; null for a search by text.
        /// </summary>
        public string Suggestion { get; private set; }

        /// <summary>
        /// The name of what started the search, e.g. "ArtistNameClick".
        /// </summary>
        public string SearchStartedBy
        {
            get { return _startedBy.ToString(); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The label of the search event: where the text came from and the text, e.g.
        /// "Suggestion: Nova Lights".
        /// </summary>
        public string GetSearchMessage()
        {
            return string.Format("{0}: {1}", _itWas, _text);
        }

        #endregion
    }
}
