// Stands in for the BASS.NET delegate that receives the data of a URL stream as it is downloaded.
using System;

namespace Un4seen.Bass
{
    /// <summary>
    /// Receives each downloaded block; a zero buffer marks the end of the download.
    /// </summary>
    public delegate void DOWNLOADPROC(IntPtr buffer, int length, IntPtr user);
}
