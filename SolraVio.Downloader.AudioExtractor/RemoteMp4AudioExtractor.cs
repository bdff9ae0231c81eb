using System;
using System.IO;
using System.Linq;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Builds an M4A from a remote MP4: header from the source tables, then the referenced ranges
    /// are downloaded.
    /// </summary>
    public class RemoteMp4AudioExtractor : IMp4AudioExtractor
    {
        //При большем количестве чанков работает другой алгоритм вычисления размера чанков
        private const int MaximumChunksCountToUseChunkByChunkAlgorythm = 480;
        private const int MinimumBufferSizeForOneTask = 200*1024;
        private ISourceStreamProvider _sourceStreamProvider;
        private IChunksDownloader _chunksDownloader;

        public RemoteMp4AudioExtractor(ISourceStreamProvider sourceStreamProvider, IChunksDownloader chunksDownloader)
        {
            _sourceStreamProvider = sourceStreamProvider;
            _chunksDownloader = chunksDownloader;
        }

        public void Extract(string sourceUri, Stream stream)
        {

            using (Stream sourceStream = AttachSourceStream(sourceUri))
            {
                // A stream that is not a WebFileStream gives an empty url, which skips the
                // shortcut below.
                string url = (sourceStream as WebFileStream)?.Url ?? "";
                if (url.Contains("range=0-"))
                {
                    // clen must be present and numeric, otherwise long.Parse throws. The whole
                    // content is then fetched as one chunk without rebuilding the header.
                    long v = long.Parse(System.Text.RegularExpressions.Regex.Match(url, @"clen=([^&]+)").Groups[1].Value);

                    Chunk[] chunckMap = new[] { new Chunk {
                        DestinationRelativePosition = 0,
                        Position = 0,
                        Size = v
                        } };

                    DownloadChunks(sourceUri, v, chunckMap, stream);
                    return;
                }

                //Получим "карту" чанков для построения mp4 header
                Chunk[] chunckMap2 = BuildHeaders(sourceStream, stream);

                //Получить длину контента
                long sourceContentLength = sourceStream.Length;

                DownloadChunks(sourceUri, sourceContentLength, chunckMap2, stream);
            }
        }

        /// <summary>
        /// Привязывает поток-источник
        /// </summary>
        /// <param name="sourceUri">Путь для потока-источника</param>
        private Stream AttachSourceStream(string sourceUri)
        {
            return _sourceStreamProvider.Create(sourceUri);
        }

        /// <summary>
        /// Производит чтения заголовка контент потока и 
        /// конструирует заголовок файла-приемника
        /// </summary>
        /// <param name="sourceStream">Поток-источник</param>
        /// <param name="destinationStream">Поток приемник</param>
        /// <returns>Карта чанков для дальнейшего чтения потока-источника по чанкам</returns>
        private Chunk[] BuildHeaders(Stream sourceStream, Stream destinationStream)
        {
            var headerBuilder = new M4aHeaderBuilder();
            var chunckMap = headerBuilder.Build(sourceStream, destinationStream);

            return chunckMap;
        }

        /// <summary>
        /// Дублирует контекст из потока источнода в поток приемник
        /// </summary>
        /// <param name="sourceUri">URI потока-источника</param>
        /// <param name="sourceContentLength">Длина потока-источника</param>
        /// <param name="chunkMap">Карта чанков потока-источника</param>
        /// <param name="destinationStream">Потока приемника</param>
        private void DownloadChunks(string sourceUri, long sourceContentLength, Chunk[] chunkMap, Stream destinationStream)
        {
            // Small maps are downloaded chunk by chunk, appended after the header.
            if (chunkMap.Length <= MaximumChunksCountToUseChunkByChunkAlgorythm)
            {
                destinationStream.Seek(0, SeekOrigin.End);
                _chunksDownloader.Download(sourceUri, chunkMap, destinationStream);
                return;
            }

            //Мы имеем дело с хорошим файлом. Значит соблюдение смещения
            //в его чанков и соблюдения размеров чанков будет отработано без проблем, поэтому
            //немного упрощаем правила для его обработки и вместо большого количества чанков
            //используем несколько крупных
            destinationStream.Seek(0, SeekOrigin.Begin);

            // Rounds length / 200 KiB to the nearest integer. For 1,000,000 bytes, (10,000,000 +
            // 1,024,000) / 2,048,000 = 5.
            int baseChunksCount = (int)(((sourceContentLength * 10) + MinimumBufferSizeForOneTask * 5) / (MinimumBufferSizeForOneTask * 10));
            if (baseChunksCount == 0)
            {
                baseChunksCount = 1;
            }

            // Capped at MaxTasks.
            int chunksCount = Math.Min(baseChunksCount, _chunksDownloader.MaxTasks);
            var chunks = new Chunk[chunksCount];

            var chunkUnitySize = sourceContentLength / chunksCount;

            chunks[0].Position = 0;
            chunks[0].DestinationRelativePosition = 0;
            // The first chunk takes the remainder. For example, 1,000,003 over 4 gives 250,003
            // first and then 250,000 each.
            chunks[0].Size = chunkUnitySize + (sourceContentLength - chunkUnitySize * chunksCount);

            for (int i = 1; i < chunksCount; i++)
            {
                int prevElementindex = i - 1;
                chunks[i].Position = chunks[prevElementindex].Position + chunks[prevElementindex].Size;
                chunks[i].DestinationRelativePosition = chunks[i].Position;
                chunks[i].Size = chunkUnitySize;
            }

            _chunksDownloader.Download(sourceUri, chunks, destinationStream);
        }
    }
}
