/*
 * Downloads a whole remote MP4 file in parallel pieces. BuildChunksMap resolves the direct link,
 * opens a response only to learn its ContentLength and splits that length into one chunk per
 * downloader task. Extract then passes the map to the downloader, which writes into the given
 * stream. Each chunk's destination position equals its source position, so the file is copied byte
 * for byte.
 */
using SolraVio.Downloader.AudioExtractor.Youtube;
using SolraVio.Miscellaneous.Tools;
using System.IO;

namespace SolraVio.Downloader.AudioExtractor
{
    public class LocalMp4VideoAudioExtractor : IMp4AudioExtractor
    {
        private const long DefautChunkSize = 200000;

        private readonly IChunksDownloader _chunksDownloader;

        private readonly long _chunkSize;

        public LocalMp4VideoAudioExtractor(IChunksDownloader chunksDownloader, long chunkSize = DefautChunkSize)
        {
            _chunksDownloader = chunksDownloader;
            _chunkSize = chunkSize;
        }

        public void Extract(string sourceUri, Stream stream)
        {
            // Строим карту чанков и скачиваем их
            Chunk[] chunks = BuildChunksMap(sourceUri);

            _chunksDownloader.Download(sourceUri, chunks, stream);
        }

        private Chunk[] BuildChunksMap(string sourceUri)
        {
            //Получаем прямую ссылку и ответ сервера
            YoutubeDirectLinkParser parser = new YoutubeDirectLinkParser(null);
            var contentStream = WebHelper.GetWebResponse(parser.GetContentDirectLink(sourceUri), null);

            int chunksCount = _chunksDownloader.MaxTasks;

            // Integer division, with the last chunk taking the remainder: a length of 1000 with 3
            // tasks gives sizes 333, 333 and 334 at offsets 0, 333 and 666.
            long chunkUnitySize = contentStream.ContentLength / chunksCount;

            var chunks = new Chunk[chunksCount];
            chunks[0].Position = 0;
            chunks[0].DestinationRelativePosition = 0;
            chunks[0].Size = chunkUnitySize;

            for (int i = 1; i < chunksCount; i++)
            {
                chunks[i].Position = chunks[i - 1].Position + chunks[i - 1].Size;
                chunks[i].DestinationRelativePosition = chunks[i].Position;
                chunks[i].Size = chunkUnitySize;
            }

            chunks[chunksCount - 1].Size = contentStream.ContentLength - chunks[chunksCount - 1].Position;

            contentStream.Close();

            return chunks;
        }
    }
}
