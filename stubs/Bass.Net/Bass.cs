// Stands in for the BASS.NET main class (Un4seen.Bass.Bass): streams over files and URLs that are
// read with Debian's ffprobe and decoded with Debian's ffmpeg, and a stand-in output device on
// which a playing stream's position follows the clock (no sound is made).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Un4seen.Bass
{
    /// <summary>
    /// The BASS functions the project calls.
    /// </summary>
    public static class Bass
    {
        #region Fields

        [ThreadStatic]
        private static BASSError _error;
        private static readonly Dictionary<BASSConfig, int> _config = new Dictionary<BASSConfig, int> { { BASSConfig.BASS_CONFIG_NET_TIMEOUT, 5000 } };
        private static bool _initialized;

        #endregion

        #region Device and configuration

        /// <summary>
        /// Initializes the output device: -1 the default device, 0 no sound, 1 the first device.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win)
        {
            lock (_config)
            {
                if (device < -1 || device > 1)
                {
                    return Fail(BASSError.BASS_ERROR_DEVICE);
                }
                if (_initialized)
                {
                    return Fail(BASSError.BASS_ERROR_ALREADY);
                }
                _initialized = true;
            }
            return Succeed();
        }

        /// <summary>
        /// Sets a numeric option.
        /// </summary>
        public static bool BASS_SetConfig(BASSConfig option, int newValue)
        {
            lock (_config)
            {
                _config[option] = newValue;
            }
            return Succeed();
        }

        /// <summary>
        /// Sets a switch option.
        /// </summary>
        public static bool BASS_SetConfig(BASSConfig option, bool newValue)
        {
            return BASS_SetConfig(option, newValue ? 1 : 0);
        }

        /// <summary>
        /// The error code of the last call on this thread.
        /// </summary>
        public static BASSError BASS_ErrorGetCode()
        {
            return _error;
        }

        #endregion

        #region Streams

        /// <summary>
        /// Opens a stream on a file; 0 on error. Offset and length are not used (callers pass 0).
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags)
        {
            return CreateStream(flags, () => Channel.Open(file, flags));
        }

        /// <summary>
        /// Opens a stream on a URL, downloaded through WebRequest; 0 on error. The offset is not
        /// used (callers pass 0).
        /// </summary>
        public static int BASS_StreamCreateURL(string url, int offset, BASSFlag flags, DOWNLOADPROC proc, IntPtr user)
        {
            return CreateStream(flags, () => Channel.OpenUrl(url, flags, proc, user, NetTimeout));
        }

        /// <summary>
        /// Frees a stream.
        /// </summary>
        public static bool BASS_StreamFree(int handle)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return false;
            }
            channel.Free();
            return Succeed();
        }

        /// <summary>
        /// A position in the file of a stream: its size (END) or what is downloaded (DOWNLOAD).
        /// </summary>
        public static long BASS_StreamGetFilePosition(int handle, BASSStreamFilePosition mode)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return -1;
            }
            if (mode == BASSStreamFilePosition.BASS_FILEPOS_END)
            {
                return channel.FileLength;
            }
            if (channel.Downloaded < 0)
            {
                Fail(BASSError.BASS_ERROR_NOTFILE);
            }
            return channel.Downloaded;
        }

        #endregion

        #region Channels

        /// <summary>
        /// The length of a channel in bytes; -1 on error.
        /// </summary>
        public static long BASS_ChannelGetLength(int handle)
        {
            var channel = Channel.Get(handle);
            return channel == null ? -1 : channel.Length;
        }

        /// <summary>
        /// The position of a channel in bytes; -1 on error.
        /// </summary>
        public static long BASS_ChannelGetPosition(int handle)
        {
            var channel = Channel.Get(handle);
            return channel == null ? -1 : channel.Position;
        }

        /// <summary>
        /// Moves the position of a channel, in bytes.
        /// </summary>
        public static bool BASS_ChannelSetPosition(int handle, long pos)
        {
            var channel = Channel.Get(handle);
            return channel != null && channel.SetPosition(pos);
        }

        /// <summary>
        /// Turns a byte count of a channel into seconds; a negative value on error.
        /// </summary>
        public static double BASS_ChannelBytes2Seconds(int handle, long pos)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return -1;
            }
            return (double)(pos / channel.BlockAlign) / channel.Freq;
        }

        /// <summary>
        /// Turns seconds into a byte count of a channel; -1 on error.
        /// </summary>
        public static long BASS_ChannelSeconds2Bytes(int handle, double pos)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return -1;
            }
            return (long)(pos * channel.Freq) * channel.BlockAlign;
        }

        /// <summary>
        /// Whether a channel is playing, paused or stopped.
        /// </summary>
        public static BASSActive BASS_ChannelIsActive(int handle)
        {
            var channel = Channel.Get(handle);
            return channel == null ? BASSActive.BASS_ACTIVE_STOPPED : channel.State;
        }

        /// <summary>
        /// The sample format of a channel; null on error.
        /// </summary>
        public static BASS_CHANNELINFO BASS_ChannelGetInfo(int handle)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return null;
            }
            return new BASS_CHANNELINFO { freq = channel.Freq, chans = channel.Chans, flags = channel.Flags, filename = channel.File };
        }

        /// <summary>
        /// Decodes up to length bytes of a decoding channel into a buffer; -1 on error or at the end.
        /// An encoder started on the channel receives the same data.
        /// </summary>
        public static int BASS_ChannelGetData(int handle, IntPtr buffer, int length)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return -1;
            }
            var data = new byte[length];
            int count = channel.Read(data, length);
            if (count > 0)
            {
                Marshal.Copy(data, 0, buffer, count);
            }
            return count;
        }

        /// <summary>
        /// Starts or resumes playing a channel on the stand-in device.
        /// </summary>
        public static bool BASS_ChannelPlay(int handle, bool restart)
        {
            var channel = Channel.Get(handle);
            return channel != null && channel.Play(restart);
        }

        /// <summary>
        /// Pauses a playing channel.
        /// </summary>
        public static bool BASS_ChannelPause(int handle)
        {
            var channel = Channel.Get(handle);
            return channel != null && channel.Halt(BASSActive.BASS_ACTIVE_PAUSED);
        }

        /// <summary>
        /// Stops a channel; its position stays where it was.
        /// </summary>
        public static bool BASS_ChannelStop(int handle)
        {
            var channel = Channel.Get(handle);
            return channel != null && channel.Halt(BASSActive.BASS_ACTIVE_STOPPED);
        }

        /// <summary>
        /// Sets an attribute of a channel (the volume, 0 to 1).
        /// </summary>
        public static bool BASS_ChannelSetAttribute(int handle, BASSAttribute attrib, float value)
        {
            var channel = Channel.Get(handle);
            if (channel == null)
            {
                return false;
            }
            if (attrib != BASSAttribute.BASS_ATTRIB_VOL || value < 0)
            {
                return Fail(BASSError.BASS_ERROR_ILLTYPE);
            }
            channel.Volume = value;
            return Succeed();
        }

        #endregion

        #region Internal

        /// <summary>
        /// The network timeout in milliseconds.
        /// </summary>
        internal static int NetTimeout
        {
            get
            {
                lock (_config)
                {
                    return _config[BASSConfig.BASS_CONFIG_NET_TIMEOUT];
                }
            }
        }

        /// <summary>
        /// Opens a stream; one that is played needs the device initialized.
        /// </summary>
        internal static int CreateStream(BASSFlag flags, Func<Channel> open)
        {
            if ((flags & BASSFlag.BASS_STREAM_DECODE) == 0 && !_initialized)
            {
                Fail(BASSError.BASS_ERROR_INIT);
                return 0;
            }
            var channel = open();
            return channel == null ? 0 : channel.Handle;
        }

        /// <summary>
        /// Sets the error code of this thread.
        /// </summary>
        internal static void SetError(BASSError error)
        {
            _error = error;
        }

        private static bool Fail(BASSError error)
        {
            _error = error;
            return false;
        }

        private static bool Succeed()
        {
            _error = BASSError.BASS_OK;
            return true;
        }

        #endregion
    }
}
