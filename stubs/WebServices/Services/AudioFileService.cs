// Part of the stand-in for the remote HTTP services: the audio file hosts the links of the old
// content searchers (009) end at. /audio/ID.mp3 is an MP3 of the catalog video's tone, made with
// ffmpeg, served with Range.
using System;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The audio files of the stand-in.
    /// </summary>
    public class AudioFileService : IService
    {
        /// <summary>The host vpleer.ru's links redirect to.</summary>
        public const string VkHost = "cs1-standin.vk.me";

        /// <summary>The host of zaycev.net's download links.</summary>
        public const string ZaycevHost = "cdndl.zaycev.net";

        public string[] Hosts
        {
            get { return new[] { VkHost, ZaycevHost }; }
        }

        /// <summary>
        /// The link of a video's MP3 on a host.
        /// </summary>
        public static string AudioUrl(string host, CatalogVideo video)
        {
            return string.Format("http://{0}/audio/{1}.mp3", host, video.Id);
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (!path.StartsWith("/audio/") || !path.EndsWith(".mp3"))
            {
                return false;
            }
            var video = server.Catalog.FindVideo(path.Substring(7, path.Length - 11));
            if (video == null || !video.HasMedia)
            {
                return false;
            }
            var file = server.MakeMedia(video.Id + ".mp3", string.Format(
                "-f lavfi -i sine=frequency={0}:duration={1} -c:a libmp3lame -b:a 128k", video.Tone, video.Duration));
            WebServer.WriteFile(context, file, "audio/mpeg");
            return true;
        }
    }
}
