// Stands in for a stream inside the BASS library: the file behind a handle, its format and length
// read with Debian's ffprobe, its samples decoded with Debian's ffmpeg, and the stand-in output
// device, on which a playing stream's position follows the clock.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Un4seen.Bass.Misc;

namespace Un4seen.Bass
{
    /// <summary>
    /// One opened stream.
    /// </summary>
    internal sealed class Channel
    {
        #region Fields

        private static readonly Dictionary<int, Channel> _channels = new Dictionary<int, Channel>();
        private static int _lastHandle;
        private static bool _tagsMissing;
        private readonly object _lock = new object();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly byte[] _ahead = new byte[65536];
        private int _aheadOffset;
        private int _aheadCount;
        private Process _decoder;
        private bool _ended;
        private long _position;
        private long _startPosition;
        private BASSActive _state;

        #endregion

        #region Properties

        /// <summary>
        /// The handle of the stream.
        /// </summary>
        public int Handle { get; private set; }

        /// <summary>
        /// The file the stream reads.
        /// </summary>
        public string File { get; private set; }

        /// <summary>
        /// The flags the stream was created with.
        /// </summary>
        public BASSFlag Flags { get; private set; }

        /// <summary>
        /// Sample rate in Hz.
        /// </summary>
        public int Freq { get; private set; }

        /// <summary>
        /// Number of channels.
        /// </summary>
        public int Chans { get; private set; }

        /// <summary>
        /// The codec of the audio, as ffprobe names it.
        /// </summary>
        public string Codec { get; private set; }

        /// <summary>
        /// The length of the decoded audio in bytes.
        /// </summary>
        public long Length { get; private set; }

        /// <summary>
        /// The size of the file in bytes.
        /// </summary>
        public long FileLength { get; private set; }

        /// <summary>
        /// Bytes downloaded of a URL stream; -1 for a local file.
        /// </summary>
        public long Downloaded { get; private set; }

        /// <summary>
        /// The volume, 0 to 1.
        /// </summary>
        public float Volume { get; set; }

        /// <summary>
        /// The encoder that receives the decoded data, if one is started on the stream.
        /// </summary>
        public BaseEncoder Encoder { get; set; }

        /// <summary>
        /// Whether samples are 32-bit floats (else 16-bit integers).
        /// </summary>
        public bool IsFloat
        {
            get { return (Flags & BASSFlag.BASS_SAMPLE_FLOAT) != 0; }
        }

        /// <summary>
        /// Whether the stream is decoded by the caller instead of played.
        /// </summary>
        public bool IsDecode
        {
            get { return (Flags & BASSFlag.BASS_STREAM_DECODE) != 0; }
        }

        /// <summary>
        /// Bytes of one sample frame.
        /// </summary>
        public int BlockAlign
        {
            get { return Chans * (IsFloat ? 4 : 2); }
        }

        /// <summary>
        /// Playing, paused or stopped; a decoding stream is playing until its end is decoded.
        /// </summary>
        public BASSActive State
        {
            get
            {
                lock (_lock)
                {
                    Update();
                    if (IsDecode)
                    {
                        return _ended ? BASSActive.BASS_ACTIVE_STOPPED : BASSActive.BASS_ACTIVE_PLAYING;
                    }
                    return _state;
                }
            }
        }

        /// <summary>
        /// The position in bytes: decoded so far, or played so far by the clock.
        /// </summary>
        public long Position
        {
            get
            {
                lock (_lock)
                {
                    Update();
                    return _position;
                }
            }
        }

        #endregion

        #region Opening and freeing

        /// <summary>
        /// Opens a file; null (with the error set) if it can't be read as audio.
        /// </summary>
        public static Channel Open(string file, BASSFlag flags, string codec = null)
        {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
            {
                Bass.SetError(BASSError.BASS_ERROR_FILEOPEN);
                return null;
            }
            var channel = new Channel { File = Path.GetFullPath(file), Flags = flags, Volume = 1, Downloaded = -1 };
            if (!channel.Probe() || (codec != null && channel.Codec != codec))
            {
                Bass.SetError(BASSError.BASS_ERROR_FILEFORM);
                return null;
            }
            lock (_channels)
            {
                channel.Handle = ++_lastHandle;
                _channels.Add(channel.Handle, channel);
            }
            TellTags(channel.Handle, channel.File);
            Bass.SetError(BASSError.BASS_OK);
            return channel;
        }

        /// <summary>
        /// Downloads a URL through WebRequest into a temporary file and opens that.
        /// </summary>
        public static Channel OpenUrl(string url, BASSFlag flags, DOWNLOADPROC proc, IntPtr user, int timeout, string codec = null)
        {
            string temp = Path.Combine(Path.GetTempPath(), "bass-" + Guid.NewGuid().ToString("N"));
            try
            {
                var request = WebRequest.Create(url);
                request.Timeout = timeout;
                using (var response = request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = System.IO.File.Create(temp))
                {
                    var buffer = new byte[32768];
                    var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                    try
                    {
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, count);
                            if (proc != null)
                            {
                                proc(pin.AddrOfPinnedObject(), count, user);
                            }
                        }
                    }
                    finally
                    {
                        pin.Free();
                    }
                }
                if (proc != null)
                {
                    proc(IntPtr.Zero, 0, user);
                }
            }
            catch (Exception ex) when (ex is WebException || ex is IOException || ex is NotSupportedException || ex is UriFormatException)
            {
                System.IO.File.Delete(temp);
                Bass.SetError(BASSError.BASS_ERROR_FILEOPEN);
                return null;
            }
            var channel = Open(temp, flags, codec);
            if (channel == null)
            {
                System.IO.File.Delete(temp);
                return null;
            }
            channel.Downloaded = channel.FileLength;
            return channel;
        }

        /// <summary>
        /// The stream behind a handle; null (with the error set) if there is none.
        /// </summary>
        public static Channel Get(int handle)
        {
            Channel channel;
            lock (_channels)
            {
                _channels.TryGetValue(handle, out channel);
            }
            Bass.SetError(channel == null ? BASSError.BASS_ERROR_HANDLE : BASSError.BASS_OK);
            return channel;
        }

        /// <summary>
        /// Frees the stream: ends its decoder and removes a downloaded file.
        /// </summary>
        public void Free()
        {
            lock (_channels)
            {
                _channels.Remove(Handle);
            }
            TellTags(Handle, null);
            lock (_lock)
            {
                StopDecoder();
                _state = BASSActive.BASS_ACTIVE_STOPPED;
            }
            if (Downloaded >= 0)
            {
                System.IO.File.Delete(File);
            }
        }

        #endregion

        #region Decoding

        /// <summary>
        /// Reads up to count bytes (whole sample frames) of decoded audio; -1 at the end.
        /// </summary>
        public int Read(byte[] buffer, int count)
        {
            lock (_lock)
            {
                if (!IsDecode)
                {
                    Bass.SetError(BASSError.BASS_ERROR_NOTAVAIL);
                    return -1;
                }
                if (_ended)
                {
                    Bass.SetError(BASSError.BASS_ERROR_ENDED);
                    return -1;
                }
                if (_decoder == null)
                {
                    StartDecoder();
                }
                count -= count % BlockAlign;
                int done = 0;
                while (done < count && Fill())
                {
                    int n = Math.Min(count - done, _aheadCount);
                    Buffer.BlockCopy(_ahead, _aheadOffset, buffer, done, n);
                    _aheadOffset += n;
                    _aheadCount -= n;
                    done += n;
                }
                // Reading ahead tells the end as soon as the last data is handed out.
                Fill();
                _position += done;
                if (Encoder != null)
                {
                    Encoder.Write(buffer, done, IsFloat);
                }
                Bass.SetError(BASSError.BASS_OK);
                return done;
            }
        }

        private bool Fill()
        {
            if (_aheadCount > 0)
            {
                return true;
            }
            if (!_ended)
            {
                _aheadOffset = 0;
                _aheadCount = _decoder.StandardOutput.BaseStream.Read(_ahead, 0, _ahead.Length);
                _ended = _aheadCount <= 0;
            }
            return !_ended;
        }

        private void StartDecoder()
        {
            double seconds = (double)(_position / BlockAlign) / Freq;
            string args = "-v error -nostdin"
                + (seconds > 0 ? " -ss " + seconds.ToString("R", CultureInfo.InvariantCulture) : "")
                + " -i " + Quote("file:" + File) + " -vn -f " + (IsFloat ? "f32le" : "s16le")
                + " -ar " + Freq + " -ac " + Chans + " -";
            _decoder = StartTool("ffmpeg", args, false);
            _decoder.ErrorDataReceived += (sender, e) => { };
            _decoder.BeginErrorReadLine();
        }

        private void StopDecoder()
        {
            if (_decoder == null)
            {
                return;
            }
            try
            {
                if (!_decoder.HasExited)
                {
                    _decoder.Kill();
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // The decoder ended on its own between the check and the kill.
            }
            _decoder.Dispose();
            _decoder = null;
            _aheadCount = 0;
        }

        #endregion

        #region Stand-in output device

        /// <summary>
        /// Starts playing (from the start if restart is set).
        /// </summary>
        public bool Play(bool restart)
        {
            lock (_lock)
            {
                if (IsDecode)
                {
                    Bass.SetError(BASSError.BASS_ERROR_DECODE);
                    return false;
                }
                Update();
                if (restart)
                {
                    _position = 0;
                }
                if (_state != BASSActive.BASS_ACTIVE_PLAYING)
                {
                    _state = BASSActive.BASS_ACTIVE_PLAYING;
                    _startPosition = _position;
                    _clock.Restart();
                }
                Bass.SetError(BASSError.BASS_OK);
                return true;
            }
        }

        /// <summary>
        /// Pauses or stops playing where the clock has got to.
        /// </summary>
        public bool Halt(BASSActive state)
        {
            lock (_lock)
            {
                if (IsDecode)
                {
                    Bass.SetError(BASSError.BASS_ERROR_DECODE);
                    return false;
                }
                Update();
                if (state == BASSActive.BASS_ACTIVE_PAUSED && _state != BASSActive.BASS_ACTIVE_PLAYING)
                {
                    Bass.SetError(BASSError.BASS_ERROR_NOPLAY);
                    return false;
                }
                _state = state;
                _clock.Reset();
                Bass.SetError(BASSError.BASS_OK);
                return true;
            }
        }

        /// <summary>
        /// Moves the position; a decoding stream decodes again from there.
        /// </summary>
        public bool SetPosition(long position)
        {
            lock (_lock)
            {
                if (position < 0 || position > Length)
                {
                    Bass.SetError(BASSError.BASS_ERROR_POSITION);
                    return false;
                }
                Update();
                _position = position - position % BlockAlign;
                _startPosition = _position;
                if (_clock.IsRunning)
                {
                    _clock.Restart();
                }
                if (IsDecode)
                {
                    StopDecoder();
                    _ended = false;
                }
                Bass.SetError(BASSError.BASS_OK);
                return true;
            }
        }

        private void Update()
        {
            if (IsDecode || _state != BASSActive.BASS_ACTIVE_PLAYING)
            {
                return;
            }
            long position = _startPosition + (long)(_clock.Elapsed.TotalSeconds * Freq) * BlockAlign;
            if (position >= Length)
            {
                position = Length;
                _state = BASSActive.BASS_ACTIVE_STOPPED;
                _clock.Reset();
            }
            _position = position;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Reads the format and length of the first audio stream with ffprobe.
        /// </summary>
        private bool Probe()
        {
            var values = new Dictionary<string, string>();
            using (var probe = StartTool("ffprobe", "-v error -select_streams a:0 -show_entries stream=codec_name,sample_rate,channels,duration:format=duration -of default=noprint_wrappers=1 " + Quote("file:" + File), false))
            {
                string line;
                while ((line = probe.StandardOutput.ReadLine()) != null)
                {
                    int equals = line.IndexOf('=');
                    string old;
                    // The stream's duration comes first; the container's stands in where it is N/A.
                    if (equals > 0 && (!values.TryGetValue(line.Substring(0, equals), out old) || old == "N/A"))
                    {
                        values[line.Substring(0, equals)] = line.Substring(equals + 1);
                    }
                }
                probe.WaitForExit();
            }
            int freq;
            int chans;
            double duration;
            string text;
            if (!values.TryGetValue("sample_rate", out text) || !int.TryParse(text, out freq) || freq <= 0
                || !values.TryGetValue("channels", out text) || !int.TryParse(text, out chans) || chans <= 0
                || !values.TryGetValue("duration", out text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out duration))
            {
                return false;
            }
            Freq = freq;
            Chans = chans;
            values.TryGetValue("codec_name", out text);
            Codec = text;
            Length = (long)Math.Round(duration * freq) * BlockAlign;
            FileLength = new FileInfo(File).Length;
            return true;
        }

        /// <summary>
        /// Starts a Debian tool with its standard output (and optionally input) redirected.
        /// </summary>
        internal static Process StartTool(string tool, string arguments, bool input)
        {
            var startInfo = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = input,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(startInfo);
        }

        /// <summary>
        /// Quotes one argument of a command line.
        /// </summary>
        internal static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        [DllImport("tags.dll", EntryPoint = "TAGS_StandInSetFile")]
        private static extern void TagsSetFile(int handle, string file);

        /// <summary>
        /// Tells the native TAGS stand-in which file a handle opened (null: the handle is freed).
        /// </summary>
        private static void TellTags(int handle, string file)
        {
            if (_tagsMissing)
            {
                return;
            }
            try
            {
                TagsSetFile(handle, file);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                _tagsMissing = true;
            }
        }

        #endregion
    }
}
