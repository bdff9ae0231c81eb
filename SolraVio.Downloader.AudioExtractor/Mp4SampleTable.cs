/*
 * Finds the sample table of the first sound track in an MP4 and reads the three tables that map
 * samples to chunks, give sample sizes and give chunk offsets. FindSubAtomByName continues from
 * each atom's own cursor, so call order matters: ftyp is found before moov, and each further trak
 * search resumes after the previous one. The Read methods expect a fresh Atom. Each skips the
 * 4-byte version and flags, reads an entry count and checks it against the atom size before
 * allocating.
 */
using System;

namespace SolraVio.Downloader.AudioExtractor
{
    public class Mp4SampleTable
    {
        /// <summary>
        /// Ищет таблицу ядра. Таблица ядра позваляет перебирать "сэмплы" из файла mp4.
        /// 
        /// </summary>
        /// <param name="rootAtom">Корневой Atom</param>
        /// <returns>Возвращает Atom, у которого надо будет вычитывать stsz, stsc, stco</returns>
        public static Atom FindSoundTableAtom(Atom rootAtom)
        {
            Atom ftypAtom = FindSubAtomByName(rootAtom, "ftyp");

            if (ftypAtom == null)
            {
                return null;
            }

            //Только несколько версий поддерживается
            string mp4Version = ftypAtom.ReadFixedSizeStringData(4);
            // The brand is the first 4 bytes of the ftyp body. Reading it moves only the ftyp
            // atom's cursor, not the root's.
            if (  (mp4Version != "mp42") && (mp4Version != "M4A "))
            {
                throw new FormatException("The only mp42 and M4A scpecifications supported");
            }

            //Дальше ищем moov -> трек звука -> minf -> таблица семплов
            Atom moovAtom = FindSubAtomByName(rootAtom, "moov");

            // moov was searched after ftyp on the root's cursor, so a moov placed before ftyp is
            // not found.
            if (moovAtom == null)
            {
                return null;
            }

            bool soundTrackFound = false;
            Atom minfAtom = null;
            Atom trackAtom = FindSubAtomByName(moovAtom, "trak");
            while (trackAtom != null)
            {
                Atom mediaAtom = FindSubAtomByName(trackAtom, "mdia");

                // A trak without mdia or minf ends the whole search with null instead of moving on
                // to the next track.
                if (mediaAtom == null)
                {
                    return null;
                }

                minfAtom = FindSubAtomByName(mediaAtom, "minf");

                if (minfAtom == null)
                {
                    return null;
                }

                //Этот атом есть только в аудио
                if (FindSubAtomByName(minfAtom, "smhd") != null)
                {
                    soundTrackFound = true;
                    break;
                }

                // moov's cursor sits after the trak just checked, so this returns the next trak,
                // or null after the last one.
                trackAtom = FindSubAtomByName(moovAtom, "trak");
            }

            if (!soundTrackFound)
            {
                throw new FormatException("There aren't trak atoms that include smhd header");
            }

            // The smhd search advanced minf's cursor. FindSubAtomByName falls back to a full scan
            // for stbl, so an stbl placed before smhd is still found.
            return FindSubAtomByName(minfAtom, "stbl");
        }

        /// <summary>
        /// Scans the stbl children from its cursor, keeps the last stsc, stsz and stco seen and
        /// stops after three matches. Any table not met stays null, and a duplicate counts toward
        /// the three.
        /// </summary>
        public static void GetSampleTables(Atom stblAtom, out Atom stscAtom, out Atom stszAtom, out Atom stcoAtom)
        {
            Atom currentTable = stblAtom.ReadNext();
            int fileds = 0;

            stscAtom = null;
            stszAtom = null;
            stcoAtom = null;

            while (currentTable != null && fileds < 3)
            {
                switch (currentTable.Name)
                {
                    case "stsc":
                        stscAtom = currentTable;
                        fileds++;
                        break;
                    case "stsz":
                        stszAtom = currentTable;
                        fileds++;
                        break;
                    case "stco":
                        stcoAtom = currentTable;
                        fileds++;
                        break;
                }

                currentTable = stblAtom.ReadNext();
            }
        }

        public static SampleToChunk[] ReadStscAtomSampleToChunkTable(Atom stscAtom)
        {
            stscAtom.SkipBytes(4);

            uint resultSize = stscAtom.ReadUInt();
            // The fixed header is 16 bytes: 8 for the atom header, 4 for version and flags and 4
            // for the count. Entries are 12 bytes each, so a 40-byte atom allows at most 2.
            CheckEntriesCount(stscAtom, 16, resultSize, 12);
            SampleToChunk[] res = new SampleToChunk[resultSize];

            for (int i = 0; i < resultSize; i++)
            {
                res[i].FirstChunk = stscAtom.ReadUInt();
                res[i].SamplesCount = stscAtom.ReadUInt();
                res[i].DescriptionId = stscAtom.ReadUInt();
            }

            return res;
        }

        public static uint[] ReadStszAtomSampleSizeTable(Atom stszAtom, out uint sampleSize)
        {
            stszAtom.SkipBytes(4);
            sampleSize = stszAtom.ReadUInt();

            // A nonzero size means every sample has that size, so no per-sample table is read.
            if (sampleSize != 0)
            {
                return null;
            }

            uint resultSize = stszAtom.ReadUInt();
            // The header is 20 bytes here because the sample-size field comes before the count.
            CheckEntriesCount(stszAtom, 20, resultSize, 4);

            uint[] res = new uint[resultSize];

            for (int i = 0; i < resultSize; i++)
            {
                res[i] = stszAtom.ReadUInt();
            }

            return res;
        }

        public static uint[] ReadStcoAtomChunkOffsetTable(Atom stcoAtom)
        {
            stcoAtom.SkipBytes(4);

            uint resultSize = stcoAtom.ReadUInt();
            CheckEntriesCount(stcoAtom, 16, resultSize, 4);
            uint[] res = new uint[resultSize];

            for (int i = 0; i < resultSize; i++)
            {
                res[i] = stcoAtom.ReadUInt();
            }

            return res;
        }

        /// <summary>
        /// Rejects a count that could not fit in the body before an array of that size is
        /// allocated; the division rounds down.
        /// </summary>
        private static void CheckEntriesCount(Atom atom, long headerSize, uint entriesCount, int entrySize)
        {
            if (entriesCount > (atom.Size - headerSize) / entrySize)
            {
                throw new InvalidOperationException("Atom size is exceeded");
            }
        }

        /// <summary>
        /// Returns the next child with this name after the atom's cursor and leaves the cursor past
        /// it, or returns null when none remains. Only for stbl does it retry with FindByName from
        /// the body start.
        /// </summary>
        private static Atom FindSubAtomByName(Atom atom, string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            Atom subAtom = atom.ReadNext();
            while (subAtom != null)
            {
                if (subAtom.Name == name)
                {
                    break;
                }
                subAtom = atom.ReadNext();
            }

            if ((subAtom == null) && ((name == "stbl")))
            {
                subAtom = atom.FindByName(name);
            }

            return subAtom;
        }
    }
}
