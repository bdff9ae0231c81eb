/*
 * Represents a Last.fm track whose video id is looked up on demand through an IVideoIdExtractor.
 * The lookup is wrapped in a Lazy, so the extractor, which may make a web request, runs once per
 * instance. ExtractVideoId then stores the result and raises OnVideoIdReceived.
 */
using System;
using SolraVio.Downloader.Logic.Search.LastFm;
using GoCartMonad;
using SharpJSON;

namespace SolraVio.Downloader.Logic.Search
{
    public class LastFmTrackFromWeb : LastFmTrack
    {
        private readonly Lazy<Maybe<string>> _videoIdGetter;
        private string _videoId;
        private readonly string _url;

        public LastFmTrackFromWeb(string url, IVideoIdExtractor parser, string artistName, string trackName)
        {
            _artistName = artistName;
            _trackName = trackName;
            _url = url;

            _videoIdGetter = new Lazy<Maybe<string>>(()=> new Maybe<string>(parser.ExtractVideoId(artistName, trackName)));
        }

        public LastFmTrackFromWeb(string url, IVideoIdExtractor parser, JSONObject jsonTrack)
        {
            var artist = jsonTrack.GetJSONObjectDefault("artist");
            _artistName = artist != null ? artist.GetString("name") : jsonTrack.GetString("artist");
            _trackName = jsonTrack.GetString("name");
            _url = url;

            _videoIdGetter = new Lazy<Maybe<string>>(() => new Maybe<string>(parser.ExtractVideoId(jsonTrack)));
        }

        /// <summary>
        /// Stays null until ExtractVideoId is called, and afterwards holds the found id or an empty
        /// string when the Maybe is empty.
        /// </summary>
        public override string VideoId
        {
            get { return _videoId; }
        }

        public string Url
        {
            get { return _url; }
        }

        public override Maybe<string> ExtractVideoId()
        {
            // Repeat calls reuse the cached result but raise the event again.
            _videoId = _videoIdGetter.Value.CaseOf(videoId => videoId, () => "");
            OnVideoIdReceived();
            return _videoIdGetter.Value;
        }
    }
}
