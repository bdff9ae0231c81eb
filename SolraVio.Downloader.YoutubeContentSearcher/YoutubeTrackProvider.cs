/*
 * Downloads a video entry's audio into a uniquely named .m4a file in a temporary directory,
 * optionally converts it to WAV, and returns a LocalEntry for the result. ObtainTrack drives the
 * flow: GetOutputFilePath prepares the path, the injected extractor writes the audio, and
 * ConvertOutputToWav makes the WAV whose tag duration becomes the entry length. ClearCache deletes
 * the .m4a sources recorded during conversion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using SolraVio.Downloader.YoutubeContentSearcher.Fingerprints;
using Un4seen.Bass.AddOn.Tags;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class YoutubeTrackProvider : ITrackProvider, INotifyPropertyChanged, ICacheble
	{
		string _tempDirectory;
		readonly IMp4AudioExtractor _remoteMp4AudioExtractor;
		readonly bool _convertToWav;
		double _progress;
		List<string> _cachedFilesPaths;

		public YoutubeTrackProvider(string tempDirectory, IMp4AudioExtractor remoteMp4AudioExtractor, bool convertToWav)
		{
			_tempDirectory = tempDirectory;
			_remoteMp4AudioExtractor = remoteMp4AudioExtractor;
			_convertToWav = convertToWav;
			_cachedFilesPaths = new List<string>();
		}

		public double Progress
		{
			get { return _progress; }
			private set
			{
				// Equal values raise no change event.
				if (_progress == value) return;
				_progress = value;
				OnPropertyChanged("Progress");
			}
		}

		public LocalEntry ObtainTrack(IEntry entry)
		{
			// A non-YouTube entry becomes null here, so the extractor receives a null URL.
			var videoEntry = entry as YoutubeVideoEntry;
			var outputPath = GetOutputFilePath();
			using (
				var stream = new FileStream(outputPath, FileMode.Create))
			{
				_remoteMp4AudioExtractor.Extract(videoEntry?.Url, stream);
			}

			// Without conversion the .m4a is returned with duration -1 and is not recorded for
			// deletion.
			if (!_convertToWav)
				return new LocalEntry(-1, outputPath);
			_cachedFilesPaths.Add(outputPath);
			var wavFile = outputPath.Replace(".m4a", ".wav");
			if (!ConvertOutputToWav(outputPath, wavFile))
				return null;

			// The duration is floored to whole units, so 215.7 becomes 215.
			var localeEntry = new LocalEntry((int) Math.Floor(BassTags.BASS_TAG_GetFromFile(wavFile).duration), wavFile);
			return localeEntry;
		}

		private string GetOutputFilePath()
		{
			if (string.IsNullOrEmpty(_tempDirectory))
			{
				// A null or empty directory falls back to a folder under the working directory,
				// and the field keeps that choice for later calls.
				_tempDirectory = Path.Combine(Directory.GetCurrentDirectory(), "YoutubeTrackProviderTemp");
			}

			if (!Directory.Exists(_tempDirectory))
			{
				Directory.CreateDirectory(_tempDirectory);
			}

			var resultPath = Path.Combine(_tempDirectory, Guid.NewGuid() + ".m4a");
			return resultPath;
		}

		private bool ConvertOutputToWav(string sourceFile, string destinationPath)
		{
			//Enocoding to Wav
			var encoderWav = new Un4seen.Bass.Misc.EncoderWAV(0) { InputFile = sourceFile, OutputFile = destinationPath };
			return Un4seen.Bass.Misc.BaseEncoder.EncodeFile(encoderWav, null, true, true, true);
		}


		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string fieldName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(fieldName));
		}

		public void ClearCache()
		{
			foreach (var cachedFilesPath in _cachedFilesPaths)
			{
				try
				{
					// Failures are ignored so the loop goes on, and the list is still cleared, so
					// undeleted files are forgotten.
					File.Delete(cachedFilesPath);
				}
				catch (Exception)
				{
				}
			}
			_cachedFilesPaths.Clear();
		}
	}
}
