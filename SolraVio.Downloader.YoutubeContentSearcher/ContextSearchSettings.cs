/*
 * Holds one settable search option, the UseOnlyPlayableYoutubeEntriesProvider flag.
 */
namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class ContextSearchSettings
	{
		public bool UseOnlyPlayableYoutubeEntriesProvider { get; set; }
	}
}
