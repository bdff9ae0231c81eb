/*
 * Runs one download as a task: the selector picks a YouTube entry from the content info, then the
 * chosen local track is either decoded with BASS and encoded to MP3 through LAME, or moved beside
 * the target under a free file name. Progress merges the shared track provider's Progress events
 * with the encoder loop's own fraction. Start builds and runs the task, while Stop, Pause and
 * Resume act on the shared processing context, which the encoder loop checks once per read. After
 * success, cancellation or a caught error, the shared cache controller is cleared.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using SolraVio.Downloader.PluginCommons;
using SolraVio.Downloader.YoutubeContentSearcher.Entries;
using MyDownloader.Core;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Aac;
using Un4seen.Bass.AddOn.Enc;
using Un4seen.Bass.Misc;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class YoutubeContentDownloader : IContentDownloader
	{
		/// <summary>
		/// Passed verbatim because only custom options are used: -h selects higher quality,
		/// --noreplaygain skips ReplayGain analysis and -b 256 sets a 256 kbps bitrate.
		/// </summary>
		const string EncoderLameCustomOptions = "-h --noreplaygain -b 256 --priority 0";
		double _rate;
		double _progress;
		long _transfered;
		TimeSpan _left;
		long _fileSize;
		bool _isQueued;
		ContentDownloaderState _state;

		Download _downloadInfo;
		YoutubeContentDownloadContext _downloadContext;
		YoutubeContentInfo _contentInfo;
		YoutubeVideoEntry _result;
		Task _selectorTask;
	    double _convertProgress;
        
		private const double ExponentDegree = -0.7;

		/// <summary>
		/// Subscribing in the constructor means progress from the shared track provider reaches
		/// this downloader even before Start is called.
		/// </summary>
		public YoutubeContentDownloader(Download downloadInfo, YoutubeContentDownloadContext downloadContext)
		{
			State = ContentDownloaderState.Initial;
			_downloadInfo = downloadInfo;
			_downloadContext = downloadContext;

			_downloadContext.TrackProvider.PropertyChanged += OnTrackProviderPropertyChanged;
		}

		/// <summary>
		/// Each settable property below raises PropertyChanged only when the new value differs from
		/// the stored one.
		/// </summary>
		public double Rate
		{
			get { return _rate; }
			private set
			{
				if (_rate == value)
				{
					return;
				}

				_rate = value;
				OnPropertyChanged("Rate");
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

		public long Transfered
		{
			get { return _transfered; }
			private set
			{
				if (_transfered == value)
				{
					return;
				}

				_transfered = value;
				OnPropertyChanged("Transfered");
			}
		}

		public TimeSpan Left
		{
			get { return _left; }
			private set
			{
				if (_left == value)
				{
					return;
				}

				_left = value;
				OnPropertyChanged("Left");
			}
		}

		public long FileSize
		{
			get { return _fileSize; }
			set
			{
				if (_fileSize == value)
				{
					return;
				}

				_fileSize = value;
				OnPropertyChanged("FileSize");
			}
		}

		public bool IsQueued
		{
			get { return _isQueued; }
			set
			{
				if (_isQueued == value)
				{
					return;
				}

				_isQueued = value;
				OnPropertyChanged("IsQueued");
			}
		}

		public ContentDownloaderState State
		{
			get { return _state; }
			private set
			{
				if (_state == value)
				{
					return;
				}

				_state = value;
				OnPropertyChanged("State");
			}
		}

		public YoutubeVideoEntry YoutubeVideoEntry
		{
			get { return _result; }
		}

		public void Start()
		{
			Initialize();
			_selectorTask.Start();
		}

		public void Stop()
		{
			// Cancellation is cooperative. State becomes Canceled only when the task catches
			// OperationCanceledException.
			_downloadContext.DownloadProcessingContext.Cancel();
		}

		/// <summary>
		/// State changes at once, but the encoder loop only reaches the pause at its next
		/// CheckProcessState.
		/// </summary>
		public void Pause()
		{
			_downloadContext.DownloadProcessingContext.Pause();
			State = ContentDownloaderState.Paused;
		}

		public void Resume()
		{
			_downloadContext.DownloadProcessingContext.Resume();
			State = ContentDownloaderState.Working;
		}

		public event GenericEventHandler<IContentDownloader> Finished;

		public event GenericEventHandler<Exception> ErrorOccured;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// If Info is not a YoutubeContentInfo, _contentInfo is null and the task ends in the
		/// general catch with FinishedWithError.
		/// </summary>
		void Initialize()
		{
			_contentInfo = _downloadInfo.Info as YoutubeContentInfo;
			_selectorTask = new Task(() =>
			{
				State = ContentDownloaderState.Working;

				try
				{	        
					_result = _downloadContext.Selector.Select(_contentInfo.StandardEntry, _contentInfo.YoutubeEntries);

					// A playback URL containing "range=0-" turns MP3 conversion off for this
					// download. The track is then moved as-is with its own extension.
					var convertToMp3 = _downloadContext.ConvertToMp3;
					if (_result.PlaybackUrl.Contains("range=0-"))
					{
						convertToMp3 = false;
					}

					var directory = Path.GetDirectoryName(_downloadInfo.TargetPath);

					if (!Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}


					if (convertToMp3)
					{
						if (_result != null)
						{
							ConvertOutputToMp3(_result.LocalEntry.TrackPath, _downloadInfo.TargetPath);
						}
					}
					else
					{
						// With track a.m4a and target song.mp3, the file becomes song.m4a, or
						// song_1.m4a, song_2.m4a and so on while those names already exist.
						var extension = Path.GetExtension(_result.LocalEntry.TrackPath);
						var filename = Path.GetFileNameWithoutExtension(_downloadInfo.TargetPath);
						var wavPath = Path.Combine(directory, filename + extension);
						var count = 1;

						while (File.Exists(wavPath))
						{
							wavPath = Path.Combine(directory, filename + "_" + count + extension);
							count++;
						}

						File.Move(_result.LocalEntry.TrackPath, wavPath);
						_downloadInfo.TargetPath = wavPath;
					}

					State = ContentDownloaderState.Finished;

					if (Finished != null)
					{
						Finished(this);
						// State is set again after the handlers because a handler that calls Pause
						// or Resume would have changed it.
						State = ContentDownloaderState.Finished;
					}
				}
				catch (OperationCanceledException)
				{
					// Finished is raised before State becomes Canceled, so handlers still see the
					// earlier state.
					if (Finished != null)
					{
						Finished(this);
					}

					State = ContentDownloaderState.Canceled;
				}
				catch (Exception ex)
				{
					// State is set before ErrorOccured is raised, and the exception is not
					// rethrown, so the cache is still cleared below.
					State = ContentDownloaderState.FinishedWithError;

					if (ErrorOccured != null)
					{
						ErrorOccured(ex);
					}
				}

				_downloadContext.CacheController.ClearCache();
			}, TaskCreationOptions.LongRunning);
		}

		private void ConvertOutputToMp3(string sourceFile, string destinationPath)
		{
			DestinationPath(ref destinationPath);
			_downloadInfo.TargetPath = destinationPath;

			// The decode-only float stream is read by code, not played. A handle of 0 means
			// failure, and the BASS error code goes into the message.
			int stream = BassAac.BASS_AAC_StreamCreateFile(sourceFile, 0, 0, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_SAMPLE_FLOAT);

			if (stream == 0)
			{
				var bassErrorCode = Bass.BASS_ErrorGetCode();
				throw new Exception("BASS stream creating has been finished with error: " + bassErrorCode);
			}

			// One 65535-byte unmanaged buffer is reused for every read and is freed in finally
			// along with the stream, even when the encoder throws.
			var sampleBuffer = Marshal.AllocCoTaskMem(65535);

			try
			{
				using (var encoder = new EncoderLAME(stream))
				{
					encoder.LAME_UseCustomOptionsOnly = true;
					encoder.LAME_CustomOptions = EncoderLameCustomOptions;
					encoder.InputFile = null; // STDIN
					encoder.OutputFile = destinationPath;
					if (!encoder.Start(null, IntPtr.Zero, false))
					{
						throw new Exception("LAME encoder could not be started: " + Bass.BASS_ErrorGetCode());
					}
					var totalLength = Bass.BASS_ChannelGetLength(stream);
					long bytesProcessed = 0;

					// Reading data from the decode channel is what feeds the attached encoder, and
					// the loop ends once the channel is no longer active. Stop and Pause take
					// effect through the check at the top of each pass.
					while (Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_PLAYING)
					{
						_downloadContext.DownloadProcessingContext.CheckProcessState();

						var bitrate = Bass.BASS_ChannelGetInfo(stream);
						bytesProcessed += Bass.BASS_ChannelGetData(stream, sampleBuffer, 65535);
						// For example, a 10,000,000-byte stream after 76 reads of 65535 bytes
						// gives 4,980,660 / 10,000,000 ≈ 0.498.
						_convertProgress = ((double)bytesProcessed) / totalLength;

                        UpdateProgress();
					}

					// Stopping the encoder finishes the output file before the using block
					// disposes it.
					encoder.Stop();
				}
			}
			finally
			{
				Marshal.FreeCoTaskMem(sampleBuffer);
				Bass.BASS_StreamFree(stream);
			}
		}

		void OnTrackProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e.PropertyName != "Progress")
			{
				return;
			}

			UpdateProgress();
		}

		private void UpdateProgress()
		{
			// The result is a percentage. With conversion, track progress 1.0 and convert progress
			// 0.4 give 50 + 20 = 70; without it, track progress 0.6 gives 60.
			Progress = _downloadContext.ConvertToMp3
				? _downloadContext.TrackProvider.Progress * 50.0 + _convertProgress * 50.0
				: _downloadContext.TrackProvider.Progress * 100.0;
		}

		private void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
			}
		}

		/// <summary>
		/// Each attempt rebuilds from the original name with every ".mp3" removed, so for song.mp3
		/// the candidates are song_1.mp3, song_2.mp3 and so on until one does not exist.
		/// </summary>
		private void DestinationPath(ref string destinationPath)
		{
			var folder = new FileInfo(destinationPath);
			var count = 1;

			while (File.Exists(destinationPath))
			{
				var filename = folder.Name.Replace(".mp3", string.Empty) + "_" + count + ".mp3";
				destinationPath = Path.Combine(folder.DirectoryName, filename);
				count++;
			}
		}
	}
}
