// Part of the stand-in for the remote HTTP services the program calls (see WebServer.cs).
using System.Net;

namespace WebServices
{
    /// <summary>
    /// One stood-in remote service. Each class implementing it is found by the server itself.
    /// </summary>
    public interface IService
    {
        /// <summary>
        /// The host names the service answers for, such as "www.youtube.com".
        /// </summary>
        string[] Hosts { get; }

        /// <summary>
        /// Answers one request; returns false when the path is not the service's.
        /// </summary>
        bool Handle(WebServer server, HttpListenerContext context, string host, string path);
    }
}
