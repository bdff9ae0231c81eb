namespace SolraVio.Miscellaneous.Interface
{
    /// <summary>
    /// An artist known by name.
    /// </summary>
    public class Artist
    {
        #region Constructor

        /// <summary>
        /// Creates the artist of a name.
        /// </summary>
        public Artist(string name)
        {
            Name = name;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The artist's name.
        /// </summary>
        public string Name { get; private set; }

        #endregion
    }
}
