/*
 * Finds a video id for a track, from Last.fm JSON or from names.
 */
using SharpJSON;

namespace SolraVio.Downloader.Logic.Search.LastFm
{
    public interface IVideoIdExtractor
    {
        string ExtractVideoId(JSONObject lastFmJsonTrack);
        string ExtractVideoId(string artistName, string trackName);
    }
}
