/*
 * Write-only stream that copies bytes into a caller's array, starting at the index given as
 * startPosition; each write continues where the last one stopped. Every other member throws
 * NotSupportedException.
 */
using System;
using System.IO;

namespace SolraVio.Downloader.AudioExtractor
{
    public class RangeStream : Stream
    {
        public RangeStream(long startPosition, long length, byte[] buffer)
        {
            _startPosition = startPosition;
            _position = startPosition;
            _length = length;
            _buffer = buffer;
        }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // With startPosition 100, writing 3 bytes fills indexes 100 to 102, and the next write
            // starts at 103. An index past the array end throws IndexOutOfRangeException.
            for (int i =0; i < count; i++)
            {
                _buffer[_position] = buffer[offset + i];
                _position++;
            }
        }

        public override bool CanRead
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CanSeek
        {
            get { throw new NotSupportedException(); }
        }

        public override bool CanWrite
        {
            get { throw new NotSupportedException(); }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A separate auto-property: Write advances only _position, so Position does not show the
        /// write index.
        /// </summary>
        public override long Position { get; set; }

        private readonly long _startPosition;
        private readonly long _length;
        private readonly byte[] _buffer;
        private long _position;
    }
}
