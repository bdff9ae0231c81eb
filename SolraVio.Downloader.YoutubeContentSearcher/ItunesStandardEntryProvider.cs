/*
 * Finds iTunes preview entries for a track, as the IStandardEntry source, using the same request,
 * parse and rank pipeline as the plural provider but with cleaner input and stricter matching.
 * PrepareTrackInfo normalises the artist and title before they are used both in the search URL and
 * in the comparison. GetTracksSortedByNameSimilarity keeps only results whose track and artist
 * names each score at least 0.6 and orders them by the mean of the two scores. GetEntry then takes
 * the best-ranked result that has a preview URL and a duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using SolraVio.Downloader.Infrastructure.Abstract;
using SolraVio.Downloader.InfoSearch.Models;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SharpJSON;
using SimMetrics.Net.API;
using SimMetrics.Net.Metric;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class ItunesStandardEntryProvider : IStandardEntryProvider
	{
		private const string BaseITunesUrl = @"https://itunes.apple.com/search?entity=song&term=";
		private const int WaitingTimeout = 10000;
		private const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";
		private readonly IInfrastructure _infrastructure;
		private AbstractStringMetric _metric = new Levenstein();

		/// <summary>
		/// Maps exact artist spellings that contain special characters to the plain spellings the
		/// search matches; the lookup is case-sensitive and applies to the already-cleaned artist
		/// name.
		/// </summary>
		private readonly Dictionary<string, string> SpecialArtists = new Dictionary<string, string>
		{
			{"KoЯn", "Korn"}, {"P!nk", "Pink"}
		};

		public ItunesStandardEntryProvider(IInfrastructure infrastructure)
		{
			_infrastructure = infrastructure;
		}

		public IStandardEntry GetEntry(ITrack track)
		{
			var output = GetSortedResultsArray(track);
			if (output == null)
			{
				return null;
			}
			// This is null when there are no results, or when no result passes the thresholds and
			// the preview and duration checks.
			return GetItunesStandardEntries(output, true).FirstOrDefault();
		}

		public ItunesStandardEntry[] GetEntries(Track track)
		{
			var output = GetSortedResultsArray(track);
			if (output == null)
			{
				return null;
			}
			return GetItunesStandardEntries(output, false);
		}

		private JSONObject[] GetSortedResultsArray(ITrack track)
		{
			string response = GetResponseResult(track);
			var jsonObject = new JSONObject(response);
			var result = jsonObject.Get("results") as JSONArray;
			if (result.Length == 0)
			{
				return null;
			}
			return GetTracksSortedByNameSimilarity(track, result);
		}

		private ItunesStandardEntry[] GetItunesStandardEntries(JSONObject[] sortedArray, bool needReturnFirst = true)
		{
			string previewUrlString = string.Empty;
			TimeSpan duration = new TimeSpan();

			var itunesStandardEntryList = new System.Collections.Generic.List<ItunesStandardEntry>();
			for (int i = 0; i < sortedArray.Length; i++)
			{
				var entry = new ItunesStandardEntry();

				try
				{
					previewUrlString = sortedArray[i].GetString("previewUrl");
					double trackTimeMillis = sortedArray[i].GetInt("trackTimeMillis");
					duration = TimeSpan.FromMilliseconds(trackTimeMillis);
				}
				catch (Exception)
				{
					previewUrlString = string.Empty;
					duration = TimeSpan.Zero;
				}

				if (string.IsNullOrEmpty(previewUrlString))
				{
					continue;
				}

				entry.Url = previewUrlString;
				entry.Duration = duration;
				itunesStandardEntryList.Add(entry);

				if (needReturnFirst)
				{
					break;
				}
			}

			return itunesStandardEntryList.ToArray();
		}

		private string GetResponseResult(ITrack track)
		{
			string trackName;
			string artistName;
			PrepareTrackInfo(track, out artistName, out trackName);
			// The cleaned names, not the raw track fields, go into the query, so featured-artist
			// and ellipsis handling changes what is searched.
			string requestUrl = BaseITunesUrl + Uri.EscapeDataString(artistName) + "+" + Uri.EscapeDataString(trackName);
			IHttpWebRequest httpWebRequest = _infrastructure.NetworkInfrastructure.Create(requestUrl);
			httpWebRequest.Timeout = WaitingTimeout;
			httpWebRequest.UserAgent = ITunesUserAgent;
			String responseString = String.Empty;
			using (var webResponse = httpWebRequest.GetResponse() as HttpWebResponse)
			{
				using (var reader = new StreamReader(webResponse.GetResponseStream()))
				{
					responseString = reader.ReadToEnd();
				}
			}
			return responseString;
		}

		private void PrepareTrackInfo(ITrack track, out string artistName, out string trackName)
		{
			artistName = track.ArtistName.Trim();
			trackName = track.TrackName.Trim();

			// Anything from a featuring marker, "&" or "/" to the end of the artist is moved into
			// the title; "A & B" with track "Song" becomes artist "A " and track "Song (feat. B)".
			MatchCollection matchCollection = Regex.Matches(artistName, @"(f/|\bft\b|f\.|&|/).*", RegexOptions.IgnoreCase);
			if (matchCollection.Count == 1)
			{
				var groupValue = matchCollection[0].ToString();
				if (!string.IsNullOrEmpty(groupValue))
				{
					artistName = artistName.Replace(groupValue, "");

					// Remove(0, 2) drops the first two characters of the match, for example "& "
					// from "& B", and the rest becomes the featured-artist text.
					string featArtistString = groupValue.Remove(0, 2).Trim();
					trackName = trackName + " (feat. " + featArtistString + ")";
				}
			}
			
			// A trailing word that ends in "..." is cut off: the greedy .+ makes group 1 the last
			// space-led piece, so "Some Long Name..." becomes "Some Long".
			matchCollection = Regex.Matches(artistName, @".+( .+\.\.\.)");
			if (matchCollection.Count == 1)
			{
				artistName = artistName.Replace(matchCollection[0].Groups[1].ToString(), "");
			}

			matchCollection = Regex.Matches(trackName, @".+( .+\.\.\.)");
			if (matchCollection.Count == 1)
			{
				trackName = trackName.Replace(matchCollection[0].Groups[1].ToString(), "");
			}

			// This runs last, so a special spelling is still mapped after the featured part has
			// been removed from the artist.
			if (SpecialArtists.ContainsKey(artistName))
			{
				SpecialArtists.TryGetValue(artistName, out artistName);
			}
		}

		private JSONObject[] GetTracksSortedByNameSimilarity(ITrack track, JSONArray inputArray)
		{
			var resultDictionary =
				new System.Collections.Generic.Dictionary<JSONObject, double>();

			for (int i = 0; i < inputArray.Length; i++)
			{
				var jsonObject = inputArray.Get(i) as JSONObject;

				// A result that has no previewUrl, or whose read throws, is skipped before any
				// scoring.
				try
				{
					if (string.IsNullOrEmpty(jsonObject.GetString("previewUrl")))
					{
						continue;
					}
				}
				catch (Exception)
				{
					continue;
				}


				var trackName = jsonObject.GetString("trackName");
				if (string.IsNullOrEmpty(trackName))
				{
					continue;
				}
				var artistName = jsonObject.GetString("artistName");
				if (string.IsNullOrEmpty(artistName))
				{
					continue;
				}

				string currentArtistName;
				string currentTrackName;
				// The requested track is normalised again for each result, so both names are
				// compared in the same cleaned form that was used for the query.
				PrepareTrackInfo(track, out currentArtistName, out currentTrackName);
				double trackNameSimilarity = _metric.GetSimilarity(trackName.ToLower(), currentTrackName.ToLower().Trim());
			    double artistNameSimilarity = _metric.GetSimilarity(artistName.ToLower(), currentArtistName.ToLower().Trim());

				// Both scores must reach 0.6 on their own; a close title by the wrong artist is
				// dropped even if the average would be high.
				if (trackNameSimilarity < 0.6 || artistNameSimilarity < 0.6)
				{
					continue;
				}
				// Equal weighting: track 0.8 and artist 0.7 give 0.75, which decides the rank.
				var overallSimilarity = (trackNameSimilarity + artistNameSimilarity)/2;

				resultDictionary.Add(jsonObject, overallSimilarity);
			}


			var resultArray = new JSONObject[resultDictionary.Count];
			var sortedItems = resultDictionary.OrderByDescending(x => x.Value);
			for (int i = 0; i < resultDictionary.Count; i++)
				resultArray[i] = sortedItems.ElementAt(i).Key;
			return resultArray;
		}
	}
}
