/*
 * Sends track retrieval to the iTunes or the YouTube provider based on the runtime type of the
 * entry, and relays "Progress" changes from the chunks downloader and the YouTube provider as its
 * own Progress.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class TrackProvider : ITrackProvider, INotifyPropertyChanged
	{
		private ItunesTrackProvider _itunesTrackProvider;
		private YoutubeTrackProvider _youtubeTrackProvider;
		private double _progress;
		private IChunksDownloader _chunksDownloader;

		public TrackProvider(IChunksDownloader chunksDownloader, YoutubeTrackProvider youtubeTrackProvider, ItunesTrackProvider itunesTrackProvider)
		{
			_itunesTrackProvider = itunesTrackProvider;
			_chunksDownloader = chunksDownloader;
			// The constructor subscribes at once, so a null chunks downloader or YouTube provider
			// throws NullReferenceException here.
			_chunksDownloader.PropertyChanged += OnChunksDownloaderPropertyChanged;

			_youtubeTrackProvider = youtubeTrackProvider;
			_youtubeTrackProvider.PropertyChanged += OnYoutubeTrackProviderPropertyChanged;
		}

		private void OnChunksDownloaderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender != null && e.PropertyName == "Progress")
			{
				// Both sources write into the same Progress value, so whichever reports last wins.
				Progress = (sender as IChunksDownloader).Progress;
			}
		}

		public double Progress
		{
			get { return _progress; }
			private set
			{
				if (_progress == value)
				{
					return;
				}

				_progress = value;
				OnPropertyChanged("Progress");
			}
		}

		public LocalEntry ObtainTrack(IEntry entry)
		{
			LocalEntry result = null;
			// ItunesStandardEntry is tested first; an entry that matches neither type gives a null
			// result.
			if (entry is ItunesStandardEntry)
			{
				result = _itunesTrackProvider.ObtainTrack(entry);
			}
			else if (entry is YoutubeVideoEntry)
			{
				result = _youtubeTrackProvider.ObtainTrack(entry);
			}
			return result;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnYoutubeTrackProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender != null && e.PropertyName == "Progress")
			{
				Progress = (sender as YoutubeTrackProvider).Progress;
			}
		}

		private void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
			}
		}
	}
}
