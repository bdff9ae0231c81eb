/*
 * Picks one video from a list of candidates by fingerprint comparison. A FingerprintsAccumulator
 * holds the optional reference fingerprint of the standard entry; each video's fingerprint is
 * passed to it in order until it returns a chosen entry. Before each candidate the shared
 * processing context is checked, so pausing blocks the loop and cancelling throws out of Select.
 */
using System;
using System.ComponentModel;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class Selector : ISelector, INotifyPropertyChanged
	{
		private IFingerprintsProvider _fingerprintsProvider;
		private IFingerprintsComparer _fingerprintsComparer;
		private int _entriesAnalyzed;
		private IProcessingContext _processingContext;

		public Selector
			(IFingerprintsProvider fingerprintsProvider, 
		   	 IFingerprintsComparer fingerprintsComparer,
			 IProcessingContext processingContext)
		{
			if (fingerprintsProvider == null)
			{
				throw new ArgumentNullException("fingerprintsProvider");
			}
			if (fingerprintsComparer == null)
			{
				throw new ArgumentNullException("fingerprintsComparer");
			}
			if (processingContext == null)
			{
				throw new ArgumentNullException("processingContext");
			}
			_fingerprintsProvider = fingerprintsProvider;
			_fingerprintsComparer = fingerprintsComparer;
			_processingContext = processingContext;
		}


		public virtual YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
		{
			// An empty array raises ArgumentNullException as well, so callers must pass at least
			// one candidate.
			if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
			{
				throw new ArgumentNullException("youtubeVideoEntries");
			}
	
			var fingerprintsAccumulator = new FingerprintsAccumulator(_fingerprintsComparer, 1.0f);
			if (standardEntry != null)
			{
				// Without a standard entry, no reference fingerprint is set and the accumulator
				// works only from the videos' own fingerprints.
				var standardEntryFingerprint = _fingerprintsProvider.ComputeFingerprint(standardEntry);
				fingerprintsAccumulator.StandardFingerprint = standardEntryFingerprint;
			}

			foreach (var youtubeVideoEntry in youtubeVideoEntries)
			{
				// This may block while paused or throw OperationCanceledException, ending Select
				// with no result.
				_processingContext.CheckProcessState();

				object entryFingerprint = null;
				try
				{
					entryFingerprint = _fingerprintsProvider.ComputeFingerprint(youtubeVideoEntry);
				}
				catch
				{
					// A candidate whose fingerprint cannot be computed is skipped and is not
					// passed to the accumulator.
					continue;
				}

					IEntry selectedEntry = fingerprintsAccumulator.CheckAndAccumulate(youtubeVideoEntry, entryFingerprint);


				if (selectedEntry != null)
				{
					// The first non-null choice ends the search early, so the candidates after it
					// are never fingerprinted.
					return selectedEntry as YoutubeVideoEntry;
				}
			}

			// The fallback is the first candidate, marked so that callers can tell no fingerprint
			// match was made.
			youtubeVideoEntries[0].ContentSelectorInfo = ContentSelectorInfo.Youtube3x3Failed;
			return youtubeVideoEntries[0];
		}

		public int EntriesAnalyzed
		{
			get { return _entriesAnalyzed; }
			private set
			{
				if (_entriesAnalyzed == value)
				{
					return;
				}
				_entriesAnalyzed = value;
				OnPropertyChanged("EntriesAnalyzed");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
			}
		}
	}
}
