// Part of the stand-in for the remote HTTP services: muzebra.com's player parameters, as 009's
// MzKeyProvider reads them. A POST to /service/playerparams/ answers a JSON object with a new
// token of hex digits; the tokens handed out are kept in Tokens.
using System;
using System.Collections.Generic;
using System.Net;

namespace WebServices
{
    /// <summary>
    /// The host muzebra.com of the stand-in.
    /// </summary>
    public class MuzebraService : IService
    {
        /// <summary>
        /// Every token handed out, oldest first.
        /// </summary>
        public static readonly List<string> Tokens = new List<string>();

        public string[] Hosts
        {
            get { return new[] { "muzebra.com" }; }
        }

        public bool Handle(WebServer server, HttpListenerContext context, string host, string path)
        {
            if (path != "/service/playerparams/")
            {
                return false;
            }
            if (context.Request.HttpMethod != "POST")
            {
                context.Response.StatusCode = 405;
                return true;
            }
            var token = Guid.NewGuid().ToString("N");
            lock (Tokens)
            {
                Tokens.Add(token);
            }
            WebServer.WriteText(context, "{\"player\": \"html5\", \"token\": \"" + token + "\", \"expires\": 600}", "application/json");
            return true;
        }
    }
}
