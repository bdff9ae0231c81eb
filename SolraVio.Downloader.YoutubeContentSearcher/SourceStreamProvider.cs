/*
 * Resolves a video page URI to a direct content link and opens it as a readable web stream; the
 * caller owns and disposes of the returned stream.
 */
using System;
using System.IO;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.AudioExtractor.Youtube;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class SourceStreamProvider : ISourceStreamProvider
	{
		public Stream Create(string sourceUri)
		{
			String directLinkUrl = new YoutubeDirectLinkParser(null).GetContentDirectLink(sourceUri);
			Stream inputStream = new WebFileStream(directLinkUrl, null, 400000);
			return inputStream;
		}
	}
}
