namespace SolraVio.Downloader.Logic.Search
{
    /// <summary>
    /// Builds the address of a Last.fm API call (JSON answer) from its arguments, signed with a key
    /// from LastFmApiKeyStorage.
    /// </summary>
    public class LastFmRequestGenerator : IRequestGenerator
    {
        #region Constants

        private const string LastFmRequestTemplate = "http://ws.audioscrobbler.com/2.0/?{0}&api_key={1}&format=json";

        #endregion

        #region Public methods

        /// <summary>
        /// The address of the call whose escaped arguments are given, e.g.
        /// "method=album.getinfo&amp;artist=Cher&amp;album=Believe".
        /// </summary>
        public string GenerateRequest(string parameter)
        {
            return string.Format(LastFmRequestTemplate, parameter, LastFmApiKeyStorage.GetKey());
        }

        #endregion
    }
}
