using System;
using System.IO;

namespace SolraVio.Downloader.AudioExtractor
{
    /// <summary>
    /// Writes ftyp, an audio-only moov and the mdat header. It returns the source ranges whose
    /// bytes, appended in order, form the mdat payload.
    /// </summary>
    public class M4aHeaderBuilder
    {
        private static readonly byte[] M4aFtypHeader = new byte[]
        {
            // FTYP atom
            0x00,0x00,0x00,0x18,0x66,0x74,0x79,0x70,0x4d,0x34,0x41,0x20,0x00,0x00,0x02,0x00,0x69,0x73,0x6f,0x6d,0x69,0x73,0x6f,0x32
        };

        /// <summary>
        /// Order matters. The stco patch reads the moov just written and uses the current
        /// destination length as the start of mdat data, so moov must be complete first and the
        /// mdat header must come after. The destination must be readable and seekable.
        /// </summary>
        public Chunk[] Build(Stream mp4Stream, Stream destinationStream)
        {
            WriteFtypHeader(destinationStream);

            BuildMovieAtom(mp4Stream, destinationStream);

            Chunk[] map;
            uint samplesTotalSize = PatchChunkOffsetTable(destinationStream, out map);

            BuildMovieDataAtom(destinationStream, samplesTotalSize);

            //Записали все Заголовки
            destinationStream.Seek(0, SeekOrigin.End);
            destinationStream.Flush();

            return map;
        }

        private void WriteFtypHeader(Stream destinationStream)
        {
            destinationStream.Write(M4aFtypHeader, 0, M4aFtypHeader.Length);
        }

        /// <summary>
        /// The moov size is unknown until tracks are filtered, so a size of 0 is written first and
        /// patched afterwards.
        /// </summary>
        private void BuildMovieAtom(Stream mp4Stream, Stream destinationStream)
        {
            //Перешагиваем через заголовки и ищем атом с Moov
            Atom sourceFileAtom = new Atom(mp4Stream);
            Atom moovAtom = sourceFileAtom.FindByName("moov", null);

            if (moovAtom == null)
            {
                throw new FormatException("moov atom was not found or invalid");
            }

            //Запоминаем позицию начала moov
            long destinationMoovHeaderPosition = destinationStream.Position;

            //Резервируем место под заголовок
            Mp4Helper.WriteAtomHeader(
                destinationStream,
                "moov",
                0
                );

            //Собираем и записываем тело
            uint movieAtomCalculatedSize = BuildMovieAtomContent(moovAtom, destinationStream);

            //Переходим назад и записываем его в резервированное место
            destinationStream.Seek(destinationMoovHeaderPosition, SeekOrigin.Begin);
            // Add 8 for the moov header itself.
            Mp4Helper.WriteUInt(destinationStream, movieAtomCalculatedSize + 8);
            destinationStream.Seek(0, SeekOrigin.End);
        }

        private uint BuildMovieAtomContent(Atom moovAtom, Stream destinationStream)
        {
            Atom sourceAtom;
            uint movieAtomOutputSize = 0;

            while((sourceAtom = moovAtom.ReadNext()) != null)
            {
                switch (sourceAtom.Name)
                {
                    case "mvhd": //Заголовок фильма, в нем патчим идентификатор следующего трека
                        //К сожалению API C# не имеет встроенного механизма изменения внутри Stream <-> Stream в режиме реал-тайм
                        //Поэтому сделаем патч в отдельном массиве
                        WritePatchedAtom(sourceAtom, destinationStream, -4, SeekOrigin.End, 2);
                        // The patch does not change the mvhd size.
                        movieAtomOutputSize += (uint)sourceAtom.Size;
                        break;
                    case "trak": //Полезный атом. Описывает параметры потока (видео/звука)
                        // Non-sound tracks are neither written nor counted, which is what shrinks
                        // moov.
                        if (!IsTrackAtomSoundTrack(sourceAtom))
                        {
                            continue;
                        }
                        BuildTrackAtom(sourceAtom, destinationStream);
                        movieAtomOutputSize += (uint) sourceAtom.Size;
                        break;
                    default: //При ином атоме - копируем без изменений и в механизм высчетов хэдера
                        WriteAtomToStream(sourceAtom, destinationStream);
                        movieAtomOutputSize += (uint)sourceAtom.Size;
                        break;
                }
            }

            return movieAtomOutputSize;
        }

        /// <summary>
        /// Any exception during the lookup, such as a missing mdia giving null, counts as not a
        /// sound track.
        /// </summary>
        private bool IsTrackAtomSoundTrack(Atom trakAtom)
        {
            try
            {
                if (trakAtom
                    .FindByName("mdia", null)
                    .FindByName("minf", null)
                    .FindByName("smhd", null) == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies the children and sets the uint at byte 20 of tkhd to 1. The size is unchanged, so
        /// the header can be written up front.
        /// </summary>
        private void BuildTrackAtom(Atom trakAtom, Stream destinationStream)
        {
            Atom sourceAtom = null;

            //Размер трека не меняется, поэтому записываем заголовок как есть
            Mp4Helper.WriteAtomHeader(
                destinationStream,
                trakAtom.Name,
                (uint)trakAtom.Size
                );
            
            while ((sourceAtom = trakAtom.ReadNext()) != null)
            {
                string atomName = sourceAtom.Name;

                switch (atomName)
                {
                    case "tkhd":
                        WritePatchedAtom(sourceAtom, destinationStream, 20, SeekOrigin.Begin, 1);
                        break;
 
                    default:
                        WriteAtomToStream(sourceAtom, destinationStream);
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the total payload size in bytes. Values are 32-bit, as stco stores them.
        /// </summary>
        private uint PatchChunkOffsetTable(Stream destinationStream, out Chunk[] sampleTableChunks)
        {
            //В оригинальном файле таблица под STCO, записанная при первоначальном построении потоков 
            //содержит смещения относительно начала mp4 файла. В новый mp4 файл может быть записано значительно
            //больше данных по размеру и тем самым смещение новых данных уже будет на значительную 
            //величину больше. Поэтому необходимо запатчить таблицу STCO положив в STCO[i] = STCO[i-1] + SIZE_STSZ[i-1],
            //При этом [0] элемент таблицы должен соответствовать положению "mdat" начала данных.
            
            //Переходим в начало файла
            destinationStream.Seek(0, SeekOrigin.Begin);

            //Ищем Sound Table Atom
            Atom soundTableAtom = Mp4SampleTable.FindSoundTableAtom(new Atom(destinationStream));
            
            Atom stscAtom, stszAtom, stcoAtom;

            //Ищем таблицы для SampleToChunk(STSC), SampleSize(STSZ), ChunkOffset(STCO)
            //Без Time-To-Sample(STTS) можно обойтись
            Mp4SampleTable.GetSampleTables(soundTableAtom,  out stscAtom, out stszAtom, out stcoAtom);

            //Читаем основные таблицы
            SampleToChunk[] stscTable = Mp4SampleTable.ReadStscAtomSampleToChunkTable(stscAtom);
            uint sampleSize;
            uint[] stszTable = Mp4SampleTable.ReadStszAtomSampleSizeTable(stszAtom, out sampleSize);
            uint[] stcoTable = Mp4SampleTable.ReadStcoAtomChunkOffsetTable(stcoAtom);

            //Вычисляем положение таблицы STCO относительно начала файла, это нам потребуется чтобы записать туда
            //патченные данные
            long chunkOffsetTablePosition = stcoAtom.Position + 16;

            //Массив с положениями чанков и их размерами для записи в их в заголовок
            sampleTableChunks = new Chunk[stcoTable.Length];

            //Ставим stream в начало STCO
            destinationStream.Seek(chunkOffsetTablePosition, SeekOrigin.Begin);

            //Запишем первичные данные в патч STCO
            int stscCurrentIndex = -1;
            uint sampleIndex = 0;
            uint localOffset = 0;
            uint sizeSkippedIndex = 0;
            // The destination currently ends after moov. The 8-byte mdat header comes next, so
            // data for the first chunk lands at Length + 8.
            uint currentOffset = (uint)destinationStream.Length + 8;
            uint destinationPositionOfChunk = 0;
            uint localSampleSize = 0;

            for (uint i = 0; i < stcoTable.Length; i++)
            {
                //Переходим к следующей записи STSC, если с текущего чанка начинается новая группа
                int stscNextIndex = stscCurrentIndex + 1;
                // stsc FirstChunk is 1-based, hence i + 1.
                if ((stscNextIndex < stscTable.Length) && (i + 1 == stscTable[stscNextIndex].FirstChunk))
                {
                    stscCurrentIndex++;
                }

                //Вычисляем размер чанка.
                //Может быть вычислен двумя соосбами в зависимости от параметров оригинального mp4 файла
                if (sampleSize != 0)
                {
                    // All samples share one size.
                    localOffset = stscTable[stscCurrentIndex].SamplesCount * sampleSize;
                }
                else
                {
                    localOffset = 0;

                    // sampleIndex carries over between chunks, so stsz is consumed in order.
                    sizeSkippedIndex = sampleIndex + stscTable[stscCurrentIndex].SamplesCount;
                    for (; sampleIndex < sizeSkippedIndex; sampleIndex++)
                    {
                        localOffset += stszTable[sampleIndex];
                    }
                }

                //Увеличим общий размер используемых данных.
                localSampleSize += localOffset;

                //Произведем патч
                Mp4Helper.WriteUInt(destinationStream, currentOffset);

                // The source keeps its original offset, while destination positions are packed
                // back to back. For example, chunks of 500 and 300 bytes at source 10000 and 90000
                // go to 0 and 500, and stco gets L+8 and L+508.
                sampleTableChunks[i].Position = stcoTable[i];
                sampleTableChunks[i].DestinationRelativePosition = destinationPositionOfChunk;
                sampleTableChunks[i].Size = localOffset;

                //Увеличим смещения для следующих чанков
                currentOffset += localOffset;

                //И смещения в потоке данных
                destinationPositionOfChunk += localOffset;
            }

            return localSampleSize;
        }

        private void BuildMovieDataAtom(Stream destinationStream, uint totalSamplesSize)
        {
            destinationStream.Seek(0, SeekOrigin.End);

            // Size includes the 8-byte header. The payload is appended later by the downloader.
            Mp4Helper.WriteAtomHeader(
                destinationStream,
                "mdat",
                totalSamplesSize + 8
                );
        }

        /// <summary>
        /// Patches an in-memory copy. patchOffset is relative to patchSeekOrigin, so -4 from End
        /// hits the last uint.
        /// </summary>
        private void WritePatchedAtom(Atom atom, Stream destinationStream, long patchOffset, SeekOrigin patchSeekOrigin, uint patchValue)
        {
            byte[] buffer = atom.ToBytesArray();

            var ms = new MemoryStream(buffer);

            ms.Seek(patchOffset, patchSeekOrigin);
            Mp4Helper.WriteUInt(ms, patchValue);
            ms.Flush();

            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(buffer, 0, buffer.Length);

            destinationStream.Write(buffer, 0, buffer.Length);
        }

        private void WriteAtomToStream(Atom atom, Stream stream)
        {
            byte[] buffer = atom.ToBytesArray();

            stream.Write(buffer, 0, buffer.Length);
        }
    }
}
