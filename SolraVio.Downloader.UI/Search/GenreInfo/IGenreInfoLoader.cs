/*
 * Loads information for a given genre; the method returns nothing.
 */
using SolraVio.Downloader.Logic.Models;

namespace SolraVio.Downloader.UI.Search.GenreInfo
{
    public interface IGenreInfoLoader
    {
        void LoadInfoFor(Genre genre);
    }
}
