/*
 * Which step of an NTP query failed; Succeeded is the default value.
 */
namespace SolraVio.Clock.MFToolkit.Net.Ntp
{
    internal enum NtpClientCode
    {
        Succeeded,
        ConnectTimeout,
        SendTimeout,
        ReceiveTimeout,
        CouldNotResolveIp,
        Canceled
    }
}
