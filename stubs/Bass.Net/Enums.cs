// Stands in for the enumerations of the BASS.NET wrapper (Un4seen.Bass) that the project uses,
// with the values of the BASS library.
using System;

namespace Un4seen.Bass
{
    /// <summary>
    /// Flags of BASS_Init.
    /// </summary>
    [Flags]
    public enum BASSInit
    {
        BASS_DEVICE_DEFAULT = 0
    }

    /// <summary>
    /// Options of BASS_SetConfig.
    /// </summary>
    public enum BASSConfig
    {
        BASS_CONFIG_NET_TIMEOUT = 11,
        BASS_CONFIG_MP4_VIDEO = 0x10700,
        BASS_CONFIG_AAC_MP4 = 0x10701
    }

    /// <summary>
    /// Flags of stream creation.
    /// </summary>
    [Flags]
    public enum BASSFlag
    {
        BASS_DEFAULT = 0,
        BASS_SAMPLE_FLOAT = 0x100,
        BASS_STREAM_DECODE = 0x200000
    }

    /// <summary>
    /// States of a channel.
    /// </summary>
    public enum BASSActive
    {
        BASS_ACTIVE_STOPPED = 0,
        BASS_ACTIVE_PLAYING = 1,
        BASS_ACTIVE_PAUSED = 3
    }

    /// <summary>
    /// Attributes of a channel.
    /// </summary>
    public enum BASSAttribute
    {
        BASS_ATTRIB_VOL = 2
    }

    /// <summary>
    /// Positions that BASS_StreamGetFilePosition reports.
    /// </summary>
    public enum BASSStreamFilePosition
    {
        BASS_FILEPOS_DOWNLOAD = 1,
        BASS_FILEPOS_END = 2
    }

    /// <summary>
    /// Error codes of the last call on a thread.
    /// </summary>
    public enum BASSError
    {
        BASS_OK = 0,
        BASS_ERROR_FILEOPEN = 2,
        BASS_ERROR_HANDLE = 5,
        BASS_ERROR_POSITION = 7,
        BASS_ERROR_INIT = 8,
        BASS_ERROR_ALREADY = 14,
        BASS_ERROR_ILLTYPE = 19,
        BASS_ERROR_DEVICE = 23,
        BASS_ERROR_NOPLAY = 24,
        BASS_ERROR_NOTFILE = 27,
        BASS_ERROR_NOTAVAIL = 37,
        BASS_ERROR_DECODE = 38,
        BASS_ERROR_FILEFORM = 41,
        BASS_ERROR_ENDED = 45
    }
}
