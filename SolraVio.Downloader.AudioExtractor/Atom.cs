/*
 * Reads the nested atom structure of an MP4 stream without loading it into memory. Each Atom
 * records where its 8-byte header starts, its size and its four-character name, and keeps its own
 * read cursor into a stream that every Atom made from it shares. ReadNext walks the children one
 * after another, while ReadUInt, ReadFixedSizeStringData and SkipBytes consume the body through
 * the same cursor, so mixed calls continue where the last one stopped. Because the stream is
 * shared, each read seeks to this atom's cursor first.
 */
using System;
using System.IO;
using System.Text;

namespace SolraVio.Downloader.AudioExtractor
{
    public class Atom
    {
        /// <summary>
        /// For a child atom, offset is where its size field starts, so the body and the cursor
        /// begin 8 bytes later, past the 4-byte size and the 4-byte name.
        /// </summary>
        private Atom(Stream sourceStream, long offset, string name, long size)
        {
            Name = name;
            Size = size;

            _sourceStream = sourceStream;
            _offset = offset;
            _internalDataOffset = offset + 8;
            _streamPosition = offset + 8;
        }

        /// <summary>
        /// Root atom over the whole stream: Size stays 0 and Name null, so ReadNext skips its
        /// bounds checks and stops only at the end of the stream.
        /// </summary>
        public Atom(Stream sourceStream)
        {
            if (sourceStream == null)
            {
                throw new ArgumentNullException("sourceStream");
            }

            _sourceStream = sourceStream;
            _streamPosition = 0;
            _internalDataOffset = 0;
            _offset = 0;
        }

        public string Name { get; private set; }

        public long Size { get; private set; }

        public long Position
        {
            get { return _offset; }
        }

        public Atom ReadNext()
        {
            byte[] sizeBuffer = new byte[4];

            // A body under 8 bytes cannot hold a child header. The second test stops when the next
            // 8-byte header would pass the body: for Size 24 (body 16) after one 16-byte child, 16
            // + 8 > 16 gives null.
            if (Size != 0)
            {
                if (Size < 16)
                {
                    return null;
                }

                if ((_streamPosition - _internalDataOffset + 8) > (Size - 8))
                {
                    return null;
                }
            }

            // Other Atoms on the same stream may have moved it.
            if (_sourceStream.Position != _streamPosition)
            {
                _sourceStream.Seek(_streamPosition, SeekOrigin.Begin);
            }

            long localOffset = _streamPosition;
            if (_sourceStream.Read(sizeBuffer, 0, 4) < 4)
            {
                return null;
            }

            byte[] atomTypeBuffer = new byte[4];
            if (_sourceStream.Read(atomTypeBuffer, 0, 4) < 4)
            {
                return null;
            }

            long atomSize = DecodeSize(sizeBuffer);

            // A size of 0 means the atom runs to the end of the stream. A size of 1 would mean a
            // 64-bit size follows, and that is rejected.
            if (atomSize == 0)
            {
                atomSize = _sourceStream.Length - localOffset;
            }
            else
            {
                if (atomSize == 1)
                {
                    throw new FormatException("Long size atoms are currently not supported");
                }
                if (atomSize < 8)
                {
                    throw new FormatException("Atom size is invalid");
                }
            }

            // The stream now sits at localOffset + 8, so this equals localOffset + atomSize, the
            // start of the next sibling; the body is skipped, not read.
            long newPossiblePosition = _sourceStream.Position + atomSize - 8;

            if (newPossiblePosition > _sourceStream.Length)
            {
                throw new FormatException("Atom bounds are out of the end of stream");
            }

            _streamPosition = newPossiblePosition;

            return new Atom(_sourceStream, localOffset, Encoding.ASCII.GetString(atomTypeBuffer), atomSize);
        }

        /// <summary>
        /// Returns the first child with this name, scanning from the body start or from the end of
        /// startingFrom, or null if none matches. The finally block restores the stream position
        /// and cursor, so a ReadNext loop the caller is running is not disturbed.
        /// </summary>
        public Atom FindByName(string name, Atom startingFrom = null)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            long currentPosition = _sourceStream.Position;
            long currentStreamPosition = _streamPosition;

            try
            {
                if (startingFrom == null)
                {
                    _streamPosition = _internalDataOffset;
                }
                else
                {
                    _streamPosition = startingFrom._offset + startingFrom.Size;
                }

                Atom atom = ReadNext();
                while(atom != null)
                {
                    if (atom.Name == name)
                    {
                        break;
                    }
                    atom = ReadNext();
                }

                return atom;
            }
            finally
            {
                _sourceStream.Seek(currentPosition, SeekOrigin.Begin);
                _streamPosition = currentStreamPosition;
            }
        }

        public string ReadFixedSizeStringData(int size)
        {
            byte[] sizeBuffer = ReadBytes(size);
            return Encoding.ASCII.GetString(sizeBuffer);
        }

        /// <summary>
        /// Big-endian: the bytes 00 00 00 18 give 24.
        /// </summary>
        public uint ReadUInt()
        {
            byte[] uintBuffer = ReadBytes(4);
            return (uint)(
                (uintBuffer[3]) | 
                (uintBuffer[2] << 8) | 
                (uintBuffer[1] << 16) | 
                (uintBuffer[0] << 24));
        }

        public void SkipBytes(int bytesCount)
        {
            if (_streamPosition - _offset + bytesCount > Size)
            {
                throw new InvalidOperationException("Atom size is exceeded");
            }

            _sourceStream.Seek(_streamPosition + bytesCount, SeekOrigin.Begin);
            _streamPosition += bytesCount;
        }

        /// <summary>
        /// Copies the whole atom, header included, and puts the stream position back; the cursor
        /// does not move.
        /// </summary>
        public byte[] ToBytesArray()
        {
            long currPosition = _sourceStream.Position;
            _sourceStream.Seek(_offset, SeekOrigin.Begin);

            byte[] res = new byte[Size];
            _sourceStream.Read(res, 0, (int)Size);

            _sourceStream.Seek(currPosition, SeekOrigin.Begin);

            return res;
        }

        private byte[] ReadBytes(int size)
        {
            // The limit counts from _offset, so the header counts toward Size. For Size 20 with
            // the cursor at the body start, a 4-byte read needs 8 + 4 ≤ 20.
            if (_streamPosition - _offset + size > Size)
            {
                throw new InvalidOperationException("Atom size is exceeded");
            }

            if (_sourceStream.Position != _streamPosition)
            {
                _sourceStream.Seek(_streamPosition, SeekOrigin.Begin);
            }

            byte[] buffer = new byte[size];
            int readed = _sourceStream.Read(buffer, 0, size);

            if (readed != size)
            {
                throw new InvalidOperationException("Not enough data in stream");
            }

            _streamPosition += readed;
            return buffer;
        }

        /// <summary>
        /// The last byte is shifted by 0 and the first by 8 × (length − 1), so 00 00 01 00 gives
        /// 256.
        /// </summary>
        private long DecodeSize(byte[] bytes)
        {
            long res = 0;
            for (int i = bytes.Length - 1; i >= 0; i--)
            {
                int bitsCount = 8 * (bytes.Length - 1 - i);
                res |= ((long)bytes[i] << bitsCount);
            }
            return res;
        }
        private Stream _sourceStream;
        /// <summary>
        /// Absolute position of the next read or child header. _internalDataOffset is the body
        /// start and _offset is the header start.
        /// </summary>
        private long _streamPosition;
        private long _internalDataOffset;
        private long _offset;
    }
}
