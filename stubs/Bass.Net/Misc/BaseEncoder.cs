// Stands in for the encoder base class of BASS.NET (Un4seen.Bass.Misc.BaseEncoder): an encoder
// started on a stream receives the data pulled from it with BASS_ChannelGetData, as 16-bit PCM
// after a WAV header, as BASS's encoding add-on hands it to an encoder.
using System;
using System.ComponentModel;
using System.IO;
using Un4seen.Bass.AddOn.Enc;

namespace Un4seen.Bass.Misc
{
    /// <summary>
    /// An encoder that is fed from a stream.
    /// </summary>
    public abstract class BaseEncoder : IDisposable
    {
        #region Fields

        private const uint UnknownLength = 0xFFFFFFFF;
        private Channel _channel;
        private Stream _target;
        private long _dataLength;
        private bool _failed;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an encoder for a stream handle (0 when EncodeFile opens the input file).
        /// </summary>
        protected BaseEncoder(int channel)
        {
            ChannelHandle = channel;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The stream that feeds the encoder.
        /// </summary>
        public int ChannelHandle { get; set; }

        /// <summary>
        /// The file EncodeFile reads; null means the stream's data (standard input).
        /// </summary>
        public string InputFile { get; set; }

        /// <summary>
        /// The file the encoder writes.
        /// </summary>
        public string OutputFile { get; set; }

        /// <summary>
        /// The bytes of PCM data written so far.
        /// </summary>
        protected long DataLength
        {
            get { return _dataLength; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the encoder on its stream. The callers pass no callback, so the output goes to
        /// OutputFile; paused is not used (callers pass false).
        /// </summary>
        public bool Start(ENCODEPROC proc, IntPtr user, bool paused)
        {
            if (_target != null)
            {
                return false;
            }
            var channel = Channel.Get(ChannelHandle);
            if (channel == null)
            {
                return false;
            }
            _channel = channel;
            _dataLength = 0;
            _failed = false;
            try
            {
                _target = OpenTarget();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
            {
                return false;
            }
            WriteWaveHeader(_target, UnknownLength);
            channel.Encoder = this;
            return true;
        }

        /// <summary>
        /// Stops the encoder and finishes its output; false if encoding failed.
        /// </summary>
        public bool Stop()
        {
            if (_target == null)
            {
                return false;
            }
            _channel.Encoder = null;
            bool result;
            try
            {
                result = CloseTarget(_target) && !_failed;
            }
            catch (IOException)
            {
                result = false;
            }
            _target = null;
            return result;
        }

        /// <summary>
        /// Stops the encoder if it is running.
        /// </summary>
        public void Dispose()
        {
            if (_target != null)
            {
                Stop();
            }
        }

        /// <summary>
        /// Encodes the encoder's InputFile into its OutputFile, decoding the input as a stream.
        /// The tags of the input are not copied (updateTags is not used).
        /// </summary>
        public static bool EncodeFile(BaseEncoder encoder, ENCODEFILEPROC proc, bool overwriteOutput, bool deleteInput, bool updateTags)
        {
            if (encoder == null || encoder.InputFile == null || encoder.OutputFile == null || (!overwriteOutput && File.Exists(encoder.OutputFile)))
            {
                return false;
            }
            int stream = Bass.BASS_StreamCreateFile(encoder.InputFile, 0, 0, BASSFlag.BASS_STREAM_DECODE);
            if (stream == 0)
            {
                return false;
            }
            bool result = false;
            try
            {
                encoder.ChannelHandle = stream;
                if (encoder.Start(null, IntPtr.Zero, false))
                {
                    var channel = Channel.Get(stream);
                    var buffer = new byte[65536];
                    long done = 0;
                    int count;
                    while ((count = channel.Read(buffer, buffer.Length)) > 0)
                    {
                        done += count;
                        if (proc != null)
                        {
                            proc(channel.Length, done);
                        }
                    }
                    result = encoder.Stop();
                }
            }
            finally
            {
                Bass.BASS_StreamFree(stream);
            }
            if (result && deleteInput)
            {
                File.Delete(encoder.InputFile);
            }
            return result;
        }

        /// <summary>
        /// Opens where the encoder writes (a file or an encoder's standard input).
        /// </summary>
        protected abstract Stream OpenTarget();

        /// <summary>
        /// Finishes the output; false if it failed.
        /// </summary>
        protected abstract bool CloseTarget(Stream target);

        /// <summary>
        /// Writes the 44-byte header of 16-bit PCM in the stream's format.
        /// </summary>
        protected void WriteWaveHeader(Stream target, uint dataLength)
        {
            int blockAlign = _channel.Chans * 2;
            var writer = new BinaryWriter(target);
            writer.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
            writer.Write(dataLength == UnknownLength ? UnknownLength : dataLength + 36);
            writer.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)_channel.Chans);
            writer.Write(_channel.Freq);
            writer.Write(_channel.Freq * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)16);
            writer.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
            writer.Write(dataLength);
            writer.Flush();
        }

        /// <summary>
        /// Takes data pulled from the stream, turning 32-bit floats into 16-bit samples.
        /// </summary>
        internal void Write(byte[] data, int count, bool isFloat)
        {
            if (_failed || count <= 0)
            {
                return;
            }
            byte[] pcm = data;
            if (isFloat)
            {
                count /= 2;
                pcm = new byte[count];
                for (int i = 0; i < count; i += 2)
                {
                    int sample = (int)Math.Round(BitConverter.ToSingle(data, i * 2) * 32768.0);
                    sample = Math.Max(short.MinValue, Math.Min(short.MaxValue, sample));
                    pcm[i] = (byte)sample;
                    pcm[i + 1] = (byte)(sample >> 8);
                }
            }
            try
            {
                _target.Write(pcm, 0, count);
                _dataLength += count;
            }
            catch (IOException)
            {
                // The encoder has quit; like BASS, the stream goes on without it.
                _failed = true;
            }
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Reports the progress of EncodeFile.
        /// </summary>
        public delegate void ENCODEFILEPROC(long bytesTotal, long bytesDone);

        #endregion
    }
}
