/*
 * Picks the first YouTube entry without comparing candidates: Select marks it YoutubeFirstRecord,
 * fetches its track through the track provider, and attaches the result as LocalEntry before
 * returning it.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class FirstTrackSelector : ISelector, INotifyPropertyChanged
	{
		private int _entriesAnalyzed;
		private ITrackProvider _trackProvider;
		private IProcessingContext _processingContext;

		public FirstTrackSelector(ITrackProvider trackProvider, IProcessingContext processingContext)
		{
			_trackProvider = trackProvider;
			_processingContext = processingContext;
		}

		public YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
		{
			// An empty array is reported as an ArgumentNullException too.
			if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
				throw new ArgumentNullException("youtubeVideoEntries");
			youtubeVideoEntries[0].ContentSelectorInfo = ContentSelectorInfo.YoutubeFirstRecord;
			// The entry is marked before its track is fetched, so it stays marked even if
			// ObtainTrack throws.
			var trackInfo = _trackProvider.ObtainTrack(youtubeVideoEntries[0]);
			youtubeVideoEntries[0].LocalEntry = trackInfo;
			return youtubeVideoEntries[0];
		}

		public int EntriesAnalyzed
		{
			get
			{
				return _entriesAnalyzed;
			}
			private set
			{
				if (_entriesAnalyzed == value)
					return;
				_entriesAnalyzed = value;
				// PropertyChanged is raised only when the count actually changes.
				OnPropertyChanged("EntriesAnalyzed");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}
	}
}
