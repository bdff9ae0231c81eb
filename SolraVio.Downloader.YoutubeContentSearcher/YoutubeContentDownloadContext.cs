/*
 * Assembles everything a YouTube download needs around one shared processing context: the chunk
 * downloader, the MP4 audio extractor, the YouTube and iTunes track providers, the fpcalc
 * fingerprint provider and comparer, a selector and a cache controller. The construction order
 * matters because each piece takes ones built before it. The chunk downloader needs the processing
 * context and the fingerprint provider needs the track provider. The fingerprint-based selector
 * needs the provider and the comparer, and the cache controller needs the fingerprint provider and
 * the YouTube track provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.Infrastructure.Implementation;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class YoutubeContentDownloadContext
	{
		public const string YoutubeToMp3ConverterTempFolderName = "YoutubeToMp3ConverterTemp";

		public ITrackProvider TrackProvider { get; set; }

		public ISelector Selector { get; set; }

		public IProcessingContext DownloadProcessingContext { get; set; }

		public IChunksDownloader ChunksDownloader { get; set; }

		public CacheController CacheController { get; set; }

		public IFingerprintsProvider FingerprintsProvider { get; private set; }

		public IFingerprintsComparer FingerprintsComparer { get; private set; }

		public string FailedTracksPath { get; set; }

		public bool ConvertToMp3 { get; set; }

		/// <summary>
		/// Implementations are chosen by exact type equality, so null or any other type gives the
		/// remote extractor and the fingerprint-based Selector. tasksCount only reaches the chunk
		/// downloader, and convertToWav only reaches the YouTube track provider.
		/// </summary>
		public static YoutubeContentDownloadContext Create(Type mp4AudioExtractorType = null, Type selectorType = null, bool convertToWav = true, int tasksCount = 16)
		{
			var context = new YoutubeContentDownloadContext();
			// Starts true for every context. The downloader may switch conversion off for a
			// single download.
			context.ConvertToMp3 = true;
			context.DownloadProcessingContext = new ProcessingContext();
			context.ChunksDownloader = new FastChunksDownloader(context.DownloadProcessingContext, tasksCount);

			IMp4AudioExtractor mp4AudioExtractor;

			if (mp4AudioExtractorType == typeof(LocalMp4VideoAudioExtractor))
			{
				mp4AudioExtractor = new LocalMp4VideoAudioExtractor(context.ChunksDownloader, 200000L);
			}
			else
			{
				mp4AudioExtractor = new RemoteMp4AudioExtractor(new SourceStreamProvider(), context.ChunksDownloader);
			}

			// Both track providers are given this temp folder, which is created here if it is
			// missing.
			var youtubeTracksDirectory = Path.Combine(Path.GetTempPath(), YoutubeToMp3ConverterTempFolderName);

			if (!Directory.Exists(youtubeTracksDirectory))
			{
				Directory.CreateDirectory(youtubeTracksDirectory);
			}

			var youTubeTrackProvider = new YoutubeTrackProvider(youtubeTracksDirectory, mp4AudioExtractor, convertToWav);
			var itunesTrackProvider = new ItunesTrackProvider(youtubeTracksDirectory);
			context.TrackProvider = new TrackProvider(context.ChunksDownloader, youTubeTrackProvider, itunesTrackProvider);

			const string ExecutableName = "fpcalc.exe";
			var executablePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), ExecutableName);
			var infrastructure = new Infrastructure.Implementation.Infrastructure(new ProcessInfrastructure(), null);

			context.FingerprintsProvider = new FpcalcFingerprintProvider(executablePath, context.TrackProvider, infrastructure);
			context.FingerprintsComparer = new MsbdFingerprintComparer();

			if (selectorType == typeof(FirstTrackSelector))
			{
				context.Selector = new FirstTrackSelector(context.TrackProvider, context.DownloadProcessingContext);
			}
			else
			{
				context.Selector = new Selector(context.FingerprintsProvider, context.FingerprintsComparer, context.DownloadProcessingContext);
			}

			// The explicit cast throws InvalidCastException during Create if the fingerprint
			// provider does not implement ICacheble.
			context.CacheController = new CacheController(new List<ICacheble> { (ICacheble)context.FingerprintsProvider, youTubeTrackProvider });

            // Only the path is built here; neither the FeedbackTemp folder nor the file is
            // created.
            context.FailedTracksPath = Path.Combine(Path.GetTempPath(), "FeedbackTemp", "failedTracks.txt");

			return context;
		}
	}
}
