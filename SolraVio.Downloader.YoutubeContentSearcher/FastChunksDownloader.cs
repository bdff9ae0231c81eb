/*
 * Downloads a remote file chunk by chunk into one in-memory buffer, using several direct links
 * fetched up front so that chunks can be requested at the same time. Download sizes the buffer
 * from the chunk map, gets up to MaxTasks links, and runs one ParallelDownloadChunksRange per
 * chunk, with as many concurrent workers as links obtained. Each worker borrows a link from a
 * shared queue and issues a ranged request that writes straight into the buffer at the chunk's
 * destination offset. It hands the link back on success. Byte counts reported by the requests feed
 * UpdateProgress, which raises Progress in whole-percent steps under a lock.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.AudioExtractor.Youtube;
using SolraVio.Miscellaneous.Tools;
using static SolraVio.Miscellaneous.Tools.WebHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class FastChunksDownloader : IChunksDownloader, INotifyPropertyChanged
	{
		private double _progress;
		private long _bytesToDownload;
		private long _bytesDownloaded;
		/// <summary>
		/// Last whole percent reported; a reset sets it to -1 so that the first computed percent is
		/// always accepted.
		/// </summary>
		private long _bytesDownloadedInPercents;
		private IProcessingContext _processingContext;
		private object _lock;

		public FastChunksDownloader(IProcessingContext processingContext, int maxTasks = 10)
		{
			MaxTasks = maxTasks;
			_processingContext = processingContext;
			_lock = new object();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public int MaxTasks { get; private set; }

		public double Progress
		{
			get
			{
				return _progress;
			}
			private set
			{
				if (_progress == value)
					return;
				_progress = value;
				OnPropertyChanged("Progress");
			}
		}

		public void Download(string uri, Chunk[] chunksMap, Stream destinationStream)
		{
			var lastChunkIndex = chunksMap.Length - 1;
			// The buffer size assumes the last chunk ends furthest into the destination; an empty
			// chunk map fails here with an index out of range.
			var bytesToDownload = chunksMap[lastChunkIndex].DestinationRelativePosition + chunksMap[lastChunkIndex].Size;
			ResetProgress(bytesToDownload);
			var totalBuffer = new byte[bytesToDownload];
			var directLinks = GetDirectLinksForVideoId(uri, MaxTasks);
			// Parallelism matches the number of links obtained, so each concurrent worker can
			// normally dequeue one.
			var parallelOptions = new ParallelOptions {MaxDegreeOfParallelism = directLinks.Count};
			try
			{
				var exceptions = new ConcurrentQueue<Exception>();
				Parallel.ForEach(chunksMap, parallelOptions, chunk =>
					ParallelDownloadChunksRange(chunk, totalBuffer, directLinks, exceptions));
			
				if (exceptions.Count > 0)
					throw new AggregateException(exceptions);
			}
			catch (AggregateException ex)
			{
				if (ex.InnerExceptions.Any(x => x.Message.Contains("The operation was canceled.")))
					throw ex.InnerExceptions.FirstOrDefault(x => x.Message.Contains("The operation was canceled."));
				throw new WebException("Download file exception", ex);
			}

			destinationStream.Write(totalBuffer, 0, totalBuffer.Length);
		}

		private void ParallelDownloadChunksRange(
			Chunk chunk,
			byte[] totalBuffer,
			ConcurrentQueue<string> directLinks,
			ConcurrentQueue<Exception> exceptions)
		{
			try
			{
				_processingContext.CheckProcessState();
				string directLink;
				// A link goes back into the queue only after its chunk succeeds, so each failed
				// chunk leaves one fewer link for the remaining chunks.
				if (!directLinks.TryDequeue(out directLink))
					throw new InvalidOperationException("Unable to receive direct video URL");
				var webContext = new WebContext
				{
					Cancellation = _processingContext.Cancellation,
					RangeFrom = chunk.Position,
					RangeTo = chunk.Position + chunk.Size - 1,
					AttemptionsCount = 5,
					ReadWriteTimeout = 5000,
					ResponseTimeout = 5000
				};
				if (WebHelper.GetWebContentAsBytes(
						directLink,
						totalBuffer,
						(int) chunk.DestinationRelativePosition,
						(int) chunk.Size,
						webContext,
						read => UpdateProgress(read))
					!= chunk.Size)
					throw new InvalidDataException("Unable to receive all chunk bytes");
				directLinks.Enqueue(directLink);
			}
			catch (Exception ex)
			{
				exceptions.Enqueue(ex);
			}
		}

		private static ConcurrentQueue<string> GetDirectLinksForVideoId(string videoId, int linksCount)
		{
			var linksQueue = new ConcurrentQueue<string>();
			var youtubeParser = new YoutubeDirectLinkParser();
			var exceptions = new ConcurrentQueue<Exception>();
			var taskList = new List<Task>();
			// The tasks are created unstarted, started together, then awaited. A failed link
			// request is dropped unless no request succeeds, in which case all the errors are
			// thrown together.
			for (var i = 0; i < linksCount; ++i)
				taskList.Add(new Task(() =>
					{
						try
						{
							var directLink = youtubeParser.GetContentDirectLink(videoId);
							if (directLink == null)
								throw new InvalidDataException("Unable to receive direct link");
							linksQueue.Enqueue(directLink);
						}
						catch (Exception ex)
						{
							exceptions.Enqueue(ex);
						}
					}));
			Parallel.ForEach(taskList, task =>
				{
					task.Start();
				});
			Task.WaitAll(taskList.ToArray());
			if (linksQueue.Count == 0)
				throw new AggregateException(exceptions);
			return linksQueue;
		}

		private void ResetProgress(long bytesToDownload)
		{
			_bytesToDownload = bytesToDownload;
			_bytesDownloaded = 0;
			_bytesDownloadedInPercents = -1;
			Progress = 0;
		}

		private void UpdateProgress(long bytesDownloaded)
		{
			lock (_lock)
			{
				_bytesDownloaded += bytesDownloaded;
				// Rounds to the nearest whole percent: with 1000 bytes in total, 4 downloaded
				// gives 9000/10000 = 0 and 5 downloaded gives 10000/10000 = 1.
				var percent = (1000 * _bytesDownloaded +
				               5 * _bytesToDownload) / (10 * _bytesToDownload);
				if (percent > _bytesDownloadedInPercents)
				{
					_bytesDownloadedInPercents = percent;
					// Progress is a fraction, so 37 percent is published as 0.37.
					Progress = _bytesDownloadedInPercents/100.0;
				}
			}
		}

		private void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}
	}
}
