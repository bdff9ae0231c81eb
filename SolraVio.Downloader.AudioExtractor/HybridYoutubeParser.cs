/*
 * Tries three link sources in a fixed order and returns the first non-empty URL together with the
 * kind of content it points to. The audio-only grabber runs only when IsAudioOnlyContentAllowed is
 * set, then the video grabber, then YoutubeParser. All three share the WebContext given to the
 * constructor.
 */
using Common.Tools;
using SolraVio.Downloader.AudioExtractor.Youtube;
using SolraVio.Miscellaneous.Tools;
using System;
using Toolbox.DecipherExtractor;
using WebContext = SolraVio.Miscellaneous.Tools.WebHelper.WebContext;

namespace SolraVio.Downloader.AudioExtractor
{
    public class HybridYoutubeParser : IYoutubeParser
    {
        public HybridYoutubeParser(WebContext webContext = null)
        {
            _webContext = webContext;
            _youtubeParser = new YoutubeParser(_webContext);
            _audioUrlGrabber = new AudioUrlGrabber(_webContext);
            _videoUrlGrabber = new VideoUrlGrabber(_webContext);
        }

        public event Action<Uri, YoutubeIssueTypes> ParsingIssueOccured;

        /// <summary>
        /// Defaults to false, so audio-only links are skipped unless a caller sets it.
        /// </summary>
        public bool IsAudioOnlyContentAllowed { get; set; }

        public string GetContentDirectLink(string youtubeVideoId)
        {
            DirectLinkContentType linkType;
            // Same fallback order; the content type is dropped.
            return GetContentDirectLink(youtubeVideoId, out linkType);
        }

        public string GetContentDirectLink(string youtubeVideoId, out DirectLinkContentType linkType)
        {
            if (IsAudioOnlyContentAllowed)
            {
                string urlAudio = _audioUrlGrabber.GetContentDirectLink(youtubeVideoId);
                if (!String.IsNullOrEmpty(urlAudio))
                {
                    linkType = DirectLinkContentType.AudioOnly;
                    return urlAudio;
                }
            }

            string urlVideo = _videoUrlGrabber.GetContentDirectLink(youtubeVideoId);
            if (!String.IsNullOrEmpty(urlVideo))
            {
                linkType = DirectLinkContentType.VideoAndAudio;
                return urlVideo;
            }

            string urlVideoLink = _youtubeParser.GetContentDirectLink(youtubeVideoId);
            if (!String.IsNullOrEmpty(urlVideoLink))
            {
                linkType = DirectLinkContentType.VideoAndAudio;
                return urlVideoLink;
            }

            // Every source failed.
            linkType = DirectLinkContentType.Unknown;
            return null;
        }

        private WebContext _webContext;

        private YoutubeParser _youtubeParser;

        private AudioUrlGrabber _audioUrlGrabber;

        private VideoUrlGrabber _videoUrlGrabber;
    }
}
