/*
 * Adds a shortcut before fingerprint selection: when the first candidate can be bought, its track
 * is fetched through the track provider and returned at once. Otherwise the base Selector does the
 * comparison.
 */
using System;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    public class SortTrackSelector : Selector
	{
		private ITrackProvider _trackProvider;

		public SortTrackSelector
			(ITrackProvider trackProvider,
			 IFingerprintsProvider fingerprintsProvider,
			 IFingerprintsComparer fingerprintsComparer,
			 IProcessingContext processingContext)
			:
			base(fingerprintsProvider, fingerprintsComparer, processingContext)
		{
			if (trackProvider == null)
			{
				throw new ArgumentNullException("trackProvider");
			}
			_trackProvider = trackProvider;
		}

		public override YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
		{
			if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
			{
				throw new ArgumentNullException("youtubeVideoEntries");
			}

			// Only the first candidate is checked; a buyable entry further down the list does not
			// trigger this path.
			if (youtubeVideoEntries[0].CanBuyContent)
			{
				var localEntry = _trackProvider.ObtainTrack(youtubeVideoEntries[0]);
				// LocalEntry may be null if the provider could not obtain the track; the entry is
				// returned anyway.
				youtubeVideoEntries[0].LocalEntry = localEntry;
				return youtubeVideoEntries[0];
			}

			return base.Select(standardEntry, youtubeVideoEntries);
		}
	}
}
