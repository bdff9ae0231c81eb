// Stand-in for the MyDownloader library: the HTTP/FTP protocol extension.
using MyDownloader.Core.Extensions;

namespace MyDownloader.Extension.Protocols
{
    /// <summary>
    /// The http, https and ftp protocols. Downloader opens those addresses with WebRequest.Create,
    /// which serves all three, so the extension holds nothing more.
    /// </summary>
    public class HttpFtpProtocolExtension : IExtension
    {
    }
}
