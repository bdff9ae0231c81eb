/*
 * Downloads a remote file described by a chunk map into one in-memory buffer, then copies the
 * whole buffer to the destination stream. The chunks are split into contiguous ranges, one per
 * parallel worker, and ProcessDownloadInParallel collects the failures of all workers. Each worker
 * opens its own WebFileStream, seeks to each chunk's remote position, retries failed reads, and
 * writes through a RangeStream into its slice of the shared buffer. Progress grows by one chunk's
 * share per chunk and raises PropertyChanged about once per percent.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Downloader.AudioExtractor.Youtube;
using SolraVio.Miscellaneous.Tools;
using static SolraVio.Miscellaneous.Tools.WebHelper;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
	public class ChunksDownloader : IChunksDownloader, INotifyPropertyChanged
	{
		private int _maxTasks = 10;
		private IProcessingContext _processingContext;
		private ParallelOptions _paralleloptions;

		/// <summary>
		/// Progress level that must be exceeded before PropertyChanged fires; it rises by 0.01
		/// after each notification.
		/// </summary>
		private double _threshold = 0.01;
		private double _progress; 
		
		private int WaitingTimeout = 10000;
		private int MaxAttempts = 10;

		public ChunksDownloader(IProcessingContext processingContext, int maxChunks = 10)
		{
			_paralleloptions = new ParallelOptions { MaxDegreeOfParallelism = _maxTasks };
			_processingContext = processingContext;
			_maxTasks = maxChunks;
		}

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
				if (_progress > _threshold)
				{
					_threshold += 0.01;
					OnPropertyChanged("Progress");
				}
			}
		}

		public void Download(
			string uri,
			Chunk[] chunksMap,
			Stream destinationStream)
		{
			var bytesCount = chunksMap.Sum(x => x.Size);
			var maxChunkSize = chunksMap.Max(x => x.Size);
			var totalBuffer = new byte[bytesCount];

			// grain is the number of chunks per worker, by integer division; 25 chunks and 10
			// workers give 2, and the last worker also takes the remainder.
			var grain = chunksMap.Length / _maxTasks;
			try
			{
				ProcessDownloadInParallel(uri, chunksMap, maxChunkSize, grain, totalBuffer);
			}
			catch (AggregateException ex)
			{
				// A cancellation is recognised by its exception message and rethrown as is; any
				// other failure becomes a generic WebException.
				if (ex.InnerExceptions.Any(x => x.Message.Contains("The operation was canceled.")))
					throw ex.InnerExceptions.FirstOrDefault(x => x.Message.Contains("The operation was canceled."));
				throw new WebException("Download file exception");
			}

			// Nothing is written to the destination unless every range succeeded, so a failed
			// download leaves the stream untouched.
			destinationStream.Write(totalBuffer, 0, totalBuffer.Length);
		}

		private void ProcessDownloadInParallel(
			string uri,
			Chunk[] chunksMap,
			long maxChunkSize,
			int grain,
			byte[] totalBuffer)
		{
			var exceptions = new ConcurrentQueue<Exception>();

			Parallel.For(0, _maxTasks, _paralleloptions, index => 
				ParallelDownloadChunksRange(uri, chunksMap, maxChunkSize, grain, totalBuffer, index, exceptions));

			if (exceptions.Count > 0)
				throw new AggregateException(exceptions);
		}

		private void ParallelDownloadChunksRange(
			string uri,
			Chunk[] chunksMap,
			long maxChunkSize,
			int grain,
			byte[] totalBuffer,
			int index,
			ConcurrentQueue<Exception> exceptions)
		{
			try
			{
				DownloadChunksRange(uri, chunksMap, maxChunkSize, grain, index, totalBuffer);
			}
			catch (OperationCanceledException ex)
			{
				// Rethrowing lets a cancellation stop Parallel.For, while other failures are only
				// queued.
				throw ex;
			}
			catch (Exception ex)
			{
				exceptions.Enqueue(ex);
			}
		}

		private void DownloadChunksRange(
			string uri,
			Chunk[] chunksMap,
			long maxChunkSize,
			int grain,
			int index,
			byte[] totalBuffer)
		{
			var webContext = new WebContext
				{
					ResponseTimeout =WaitingTimeout,
					ReadWriteTimeout = WaitingTimeout,
					AttemptionsCount = MaxAttempts
				};

			using (var webStream = new WebFileStream(uri, webContext, (int) maxChunkSize))
			{
				// A worker owns chunks grain*index up to grain*index+grain; with 25 chunks and
				// grain 2, worker 9 gets chunks 18 to 24, not just 18 and 19.
				var currentTaskChunksFrom = grain * index;
				long destinationPosition = 0;
				var currentTaskChunksTo = currentTaskChunksFrom + grain;
				if (index == _maxTasks - 1)
					currentTaskChunksTo = chunksMap.Length;
				// Despite its name, destinationPosition ends up as the total byte length of this
				// worker's chunks.
				for (int i = currentTaskChunksFrom; i < currentTaskChunksTo; ++i)
					destinationPosition += chunksMap[i].Size;

				long destinationBegin = 0;
				// destinationBegin is the buffer offset of the worker's first chunk: the summed
				// sizes of all earlier chunks.
				for (int i = 0; i < currentTaskChunksFrom; ++i)
					destinationBegin += chunksMap[i].Size;

				var rangeStream = new RangeStream(destinationBegin, destinationPosition, totalBuffer);

				for (int i = currentTaskChunksFrom; i < currentTaskChunksTo; ++i)
				{
					// Checked before each chunk, so the processing context can interrupt the
					// worker between chunks.
					_processingContext.CheckProcessState();
					webStream.Seek(chunksMap[i].Position, SeekOrigin.Begin);
					var data = new byte[chunksMap[i].Size];
					var attempt = 0;
					bool isError;	
					Exception error = new Exception();
					// Each read is tried up to MaxAttempts times; only the last exception is kept,
					// and it is rethrown when every attempt failed.
					do
					{
						isError = false;
						try 
						{ 
							webStream.Read(data, 0, data.Length); 
						}
						catch(Exception ex)
						{
							isError = true;
							attempt++;
							error = ex;
						}
					} while (attempt < MaxAttempts & isError);

					if ((isError))
						throw error;
					rangeStream.Write(data, 0, data.Length);

					// Each finished chunk adds 1/chunk count, so progress nears 1.0 only when
					// every chunk has been written.
					Progress += (double)1 / chunksMap.Length;
				}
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
