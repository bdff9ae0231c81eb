/*
 * Turns an iTunes preview entry into a local WAV file: it downloads the preview into a temporary
 * directory under a fresh GUID name, converts it with the Bass WAV encoder and reads the duration
 * from the result. Progress follows the INotifyPropertyChanged pattern and raises an event only
 * when the value actually changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Un4seen.Bass.AddOn.Tags;
using Un4seen.Bass.Misc;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class ItunesTrackProvider : ITrackProvider, INotifyPropertyChanged
	{
		/// <summary>
		/// This may be null or empty at construction; ObtainTrack then falls back to a folder under
		/// the current directory and keeps that path for later calls.
		/// </summary>
		private string _tempDirectory;
		private double _progress;
		private const int WaitingTimeout = 10000;
		private const string ITunesUserAgent = "iTunes/11.0.1 (Windows; Microsoft Windows 7 x64 Business Edition Service Pack 1 (Build 7601)) AppleWebKit/536.27.1";

		public ItunesTrackProvider(string tempDirectory)
		{
			_tempDirectory = tempDirectory;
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
			// The cast is not checked, so an entry of another type reaches DownloadFile as null.
			var itunesEntry = entry as ItunesStandardEntry;
			if (string.IsNullOrEmpty(_tempDirectory))
			{
				_tempDirectory = Path.Combine(Directory.GetCurrentDirectory(), "ItunesTrackProviderTemp");
			}
			if (!Directory.Exists(_tempDirectory))
			{
				Directory.CreateDirectory(_tempDirectory);
			}
			// A GUID file name keeps concurrent or repeated downloads from overwriting each other
			// in the shared temp directory.
			string path1 = Guid.NewGuid() + ".m4a";
			string path2 = Path.Combine(_tempDirectory, path1);
			DownloadFile(itunesEntry.Url, path2);

			string wavOutputPath = path2.Replace(".m4a", ".wav");
			// A failed conversion returns null instead of a LocalEntry; the downloaded .m4a is
			// left where it is.
			if (!ConvertOutputToWav(path2, wavOutputPath))
			{
				return null;
			}

			double duration = Un4seen.Bass.AddOn.Tags.BassTags.BASS_TAG_GetFromFile(wavOutputPath).duration;

			// The duration is rounded down to whole seconds, so 29.97 s becomes 29.
			return new LocalEntry((int)Math.Floor(duration), wavOutputPath);

		}


		private void DownloadFile(string url, string destinationPath)
		{
			var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
			httpWebRequest.Timeout = WaitingTimeout;
			httpWebRequest.UserAgent = ITunesUserAgent;
			using (var webResponse = httpWebRequest.GetResponse() as HttpWebResponse)
			{
				Stream responseStream = webResponse.GetResponseStream();
				using (FileStream fileStream = File.Create(destinationPath))
				{
					// The response is copied in 32 KB blocks until Read returns 0, without loading
					// the whole file into memory.
					byte[] buffer = new byte[32768];
					int count = responseStream.Read(buffer, 0, buffer.Length);
					while (count > 0)
					{
						fileStream.Write(buffer, 0, count);
						count = responseStream.Read(buffer, 0, buffer.Length);
					}
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private bool ConvertOutputToWav(string sourceFile, string destinationPath)
		{
			var encoder = new EncoderWAV(0);
			encoder.InputFile = sourceFile;
			encoder.OutputFile = destinationPath;
			bool encodeResult = BaseEncoder.EncodeFile(encoder, null, true, true, true);
			return encodeResult;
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
