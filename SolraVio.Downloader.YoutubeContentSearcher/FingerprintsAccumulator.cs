/*
 * Groups entries by fingerprint similarity and hands an entry back once it has enough close
 * matches, where close means Compare returns less than the threshold. CheckAndAccumulate returns
 * the new entry at once if it is close to StandardFingerprint. Otherwise it compares the new entry
 * with every stored entry and records it in the similar list of each close one. If the new entry
 * is also close to an entry already listed as similar to a stored one, that stored entry is marked
 * Youtube3x3 and returned. Otherwise the new entry is stored and null is returned.
 */
using System.Collections.Generic;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class FingerprintsAccumulator
	{
		private IFingerprintsComparer _fingerprintComparer;
		private float _differenceThreshold;
		private List<EntryInfo> _entryInfos;

		private class EntryInfo
		{
			public IEntry Entry;
			public object Fingerprint;
			public List<int> SimilarEntryIndices;
		}

		public FingerprintsAccumulator(IFingerprintsComparer fingerprintComparer, float differenceThreshold)
		{
			_fingerprintComparer = fingerprintComparer;
			_differenceThreshold = differenceThreshold;
			_entryInfos = new List<EntryInfo>();
		}
		public object StandardFingerprint { get; set; }

		public IEntry CheckAndAccumulate(IEntry entry, object fingerprint)
		{
			if (StandardFingerprint != null && _fingerprintComparer.Compare(fingerprint, StandardFingerprint) < _differenceThreshold)
			{
				entry.ContentSelectorInfo = ContentSelectorInfo.YoutubetWithStandard;
				return entry;
			}

			var thisEntryIndex = _entryInfos.Count;
			EntryInfo entryInfo = new EntryInfo
				{
					Entry = entry,
					Fingerprint = fingerprint,
					SimilarEntryIndices = new List<int>()
				};
			for (int infoIndex = 0; infoIndex < _entryInfos.Count; ++infoIndex)
			{
				var info = _entryInfos[infoIndex];
				if (_fingerprintComparer.Compare(entryInfo.Fingerprint, info.Fingerprint) < _differenceThreshold)
				{
					for (int similarEntryIndex = 0; similarEntryIndex < info.SimilarEntryIndices.Count; ++similarEntryIndex)
					{
						if (_fingerprintComparer.Compare(entryInfo.Fingerprint, _entryInfos[info.SimilarEntryIndices[similarEntryIndex]].Fingerprint) < _differenceThreshold)
						{
							info.Entry.ContentSelectorInfo = ContentSelectorInfo.Youtube3x3;
							foreach (var earlierInfo in _entryInfos)
								earlierInfo.SimilarEntryIndices.Remove(thisEntryIndex);
							return info.Entry;
						}
					}
					info.SimilarEntryIndices.Add(thisEntryIndex);
				}
			}
	
			_entryInfos.Add(entryInfo);
			return null;
		}
	}
}
