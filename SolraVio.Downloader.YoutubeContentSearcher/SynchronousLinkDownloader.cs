/*
 * Downloads a whole file in one ranged HTTP request into memory and writes it to a destination
 * stream, reporting progress through a change-notifying property. Download takes the total size
 * from the end of the last chunk in the map, calls ResetProgress, and then fetches every byte in a
 * single request. The fetch's read callback feeds UpdateProgress, which turns running byte counts
 * into whole percentages. The destination stream is written only after the full file has arrived.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using SolraVio.Downloader.AudioExtractor;
using SolraVio.Miscellaneous.Tools;

namespace SolraVio.Downloader.YoutubeContentSearcher
{
    /// <summary>
    /// Not quite downloader in the sense of Downloaders.LinkDownloader, because it doesn't use separate connections for chunks.
    /// Justified for chunked music downloading.
    /// </summary>
    public class SynchronousLinkDownloader : IChunksDownloader, INotifyPropertyChanged
    {
        #region Fields
        private double _progress;
        /// <summary>
        /// _bytesDownloadedInPercents holds the last whole percentage reported (0 to 100), or -1
        /// before any update.
        /// </summary>
        private long _bytesToDownload, _bytesDownloaded, _bytesDownloadedInPercents;
        private IProcessingContext _processingContext;
        #endregion Fields

        #region Constructors
        public SynchronousLinkDownloader(IProcessingContext processingContext)
        {
            // Fixed at 1, since Download makes a single request rather than parallel chunk
            // requests.
            MaxTasks = 1;
            _processingContext = processingContext;
        }
        #endregion Constructors

        #region Events

        /// <summary>
        /// Occurred when any property value changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Events

        #region Properties

        public int MaxTasks { get; private set; }

        /// <summary>
        /// [ 0.0 ; 1.0 ] fraction of work done.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            private set
            {
                // Equal values raise no event, so listeners are told only about real changes.
                if (_progress == value) return;
                _progress = value;
                OnPropertyChanged("Progress");
            }
        }
        #endregion Properties

        #region Interface Implementations

        #region IChunksDownloader Members

        public void Download(string uri, Chunk[] chunksMap, Stream destinationStream)
        {
            // An empty map gives index -1 and throws before any download starts.
            int lastChunk = chunksMap.Length - 1;    // List of chunks should not be empty
            // The file size is where the last chunk ends, for example position 900 plus size 100
            // gives 1000 bytes.
            long fileSize = chunksMap[lastChunk].DestinationRelativePosition + chunksMap[lastChunk].Size;

            ResetProgress(fileSize);

            // The whole file is held in one buffer, so the full size must fit in an array.
            byte[] bytes = new byte[_bytesToDownload];
            // One chunk spans the whole file, so the map's other entries are not fetched
            // separately.
            Chunk chunk = new Chunk { DestinationRelativePosition = 0, Position = 0, Size = bytes.Length };

            _processingContext.CheckProcessState();

            WebHelper.WebContext context = new WebHelper.WebContext()
            {
                Cancellation = _processingContext.Cancellation,
                RangeFrom = chunk.Position,
                RangeTo = chunk.Position + chunk.Size - 1,
                AttemptionsCount = 3,
                ReadWriteTimeout = 5000, ResponseTimeout = 5000
            };
            int currentBytesRead = 0;
            try
            {
                currentBytesRead = WebHelper.GetWebContentAsBytes(uri, bytes, 
                                                                     (int)chunk.DestinationRelativePosition, 
                                                                     (int)chunk.Size, 
                                                                     context, 
                                                                     read => UpdateProgress(read));
            }
            catch (Exception ex)
            {
                // Any failure in the fetch, including one thrown by the progress callback,
                // surfaces as a WebException with the original as its inner exception.
                throw new WebException("Download file exception", ex);
            }

            // A short read throws before anything is written, so the destination never receives a
            // partial file.
            if (currentBytesRead != chunk.Size)
                throw new InvalidDataException("Unable to receive all chunk bytes");

            // write info to destination stream
            destinationStream.Write(bytes, 0, bytes.Length);
        }
        #endregion IChunksDownloader Members
        #endregion Interface Implementations

        #region Methods

        private void ResetProgress(long bytesToDownload)
        {
            _bytesToDownload = bytesToDownload;
            _bytesDownloaded = 0;
            // Starting at -1 lets the first update record its percentage, even 0.
            _bytesDownloadedInPercents = -1;
            Progress = 0;
        }

        private void UpdateProgress(long bytesDownloaded)
        {
            _bytesDownloaded += bytesDownloaded;

            // This rounds 100 × downloaded ÷ total to the nearest whole percent. With a total of
            // 1000, 333 bytes gives (333000+5000)/10000 = 33 and 335 bytes gives 34.
            long tmp = (1000 * _bytesDownloaded + 5 * _bytesToDownload) / (10 * _bytesToDownload);

            // Progress changes only when the rounded percentage rises, which caps change events at
            // about 101 per download.
            if (tmp > _bytesDownloadedInPercents)
            {
                _bytesDownloadedInPercents = tmp;
                Progress = _bytesDownloadedInPercents / 100d;
            }
        }
        #endregion Method

        #region Support Methods

        /// <summary>
        /// Updates any field changes.
        /// </summary>
        private void OnPropertyChanged(string fieldName)
        {
            // The null check covers the case where nothing has subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
        }

        #endregion Support Methods
    }
}
