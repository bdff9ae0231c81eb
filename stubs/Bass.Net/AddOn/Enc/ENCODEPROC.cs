// Stands in for the delegate of BASS.NET's encoding add-on that receives encoded data.
using System;

namespace Un4seen.Bass.AddOn.Enc
{
    /// <summary>
    /// Receives encoded data of an encoder.
    /// </summary>
    public delegate void ENCODEPROC(int handle, int channel, IntPtr buffer, int length, IntPtr user);
}
