// Part of the stand-in for the remote HTTP services: rewrites scheme://host/path?query of each
// stood-in host to http://127.0.0.1:<port>/host/path?query. Registered by WebServer.Start in
// tests, or through <system.net><webRequestModules> in a program's .config with the port in the
// WEBSERVICES_PORT environment variable.
using System;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// Creates the requests to stood-in hosts against the local stand-in server.
    /// </summary>
    public class HostRedirect : IWebRequestCreate
    {
        /// <summary>
        /// The port of the stand-in server.
        /// </summary>
        public static int Port { get; set; }

        /// <summary>
        /// Creates the request for the rewritten address.
        /// </summary>
        public WebRequest Create(Uri uri)
        {
            var port = Port != 0 ? Port : int.Parse(Environment.GetEnvironmentVariable("WEBSERVICES_PORT") ?? "0");
            var local = new Uri(string.Format("http://127.0.0.1:{0}/{1}{2}", port, uri.Host, uri.PathAndQuery));
            return WebRequest.Create(local);
        }
    }
}
