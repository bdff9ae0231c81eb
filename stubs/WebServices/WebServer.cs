// Stand-in for every remote HTTP service the program calls: one HttpListener server on 127.0.0.1
// with a free port. Each service (an IService in Services/) answers its stood-in hosts from the
// catalog; media are real MP4 files made with Debian's ffmpeg, served with HTTP Range.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace WebServices
{
    /// <summary>
    /// The stand-in server.
    /// </summary>
    public class WebServer : IDisposable
    {
        #region Fields

        private static readonly object SharedLock = new object();
        private static WebServer _shared;
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IService> _services;
        private readonly object _mediaLock = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Starts a server on a free port of 127.0.0.1.
        /// </summary>
        public WebServer()
        {
            Catalog = Catalog.Load();
            _services = typeof(WebServer).Assembly.GetTypes()
                .Where(t => typeof(IService).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .Select(t => (IService)Activator.CreateInstance(t)).ToList();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        /// The server of this process, started on first use, with every stood-in host redirected
        /// to it.
        /// </summary>
        public static WebServer Shared
        {
            get
            {
                lock (SharedLock)
                {
                    if (_shared == null)
                    {
                        _shared = new WebServer();
                        _shared.RedirectHosts();
                    }
                    return _shared;
                }
            }
        }

        public int Port { get; private set; }

        public Catalog Catalog { get; private set; }

        /// <summary>
        /// Every request received, oldest first.
        /// </summary>
        public List<ReceivedRequest> Received = new List<ReceivedRequest>();

        /// <summary>
        /// Hosts that answer 503 while listed here, as a failing service.
        /// </summary>
        public HashSet<string> FailingHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The hosts of all services.
        /// </summary>
        public IEnumerable<string> Hosts
        {
            get { return _services.SelectMany(s => s.Hosts); }
        }

        /// <summary>
        /// The local address of a stood-in host's path, as the redirect makes it.
        /// </summary>
        public string LocalUrl(string host, string pathAndQuery)
        {
            return string.Format("http://127.0.0.1:{0}/{1}{2}", Port, host, pathAndQuery);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Registers the redirect for the http and https forms of every stood-in host.
        /// </summary>
        public void RedirectHosts()
        {
            HostRedirect.Port = Port;
            foreach (var host in Hosts)
            {
                WebRequest.RegisterPrefix("http://" + host + "/", new HostRedirect());
                WebRequest.RegisterPrefix("https://" + host + "/", new HostRedirect());
            }
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                var raw = context.Request.Url.AbsolutePath.TrimStart('/');
                var slash = raw.IndexOf('/');
                var host = slash < 0 ? raw : raw.Substring(0, slash);
                var path = slash < 0 ? "/" : raw.Substring(slash);
                string body = null;
                if (context.Request.HasEntityBody)
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        body = reader.ReadToEnd();
                    }
                }
                lock (Received)
                {
                    Received.Add(new ReceivedRequest { Host = host, Path = path, Query = context.Request.Url.Query, Method = context.Request.HttpMethod, Body = body });
                }
                bool failing;
                lock (FailingHosts)
                {
                    failing = FailingHosts.Contains(host);
                }
                if (failing)
                {
                    context.Response.StatusCode = 503;
                }
                else
                {
                    var hostServices = _services.Where(s => s.Hosts.Contains(host, StringComparer.OrdinalIgnoreCase));
                    if (!hostServices.Any(s => s.Handle(this, context, host, path)))
                    {
                        context.Response.StatusCode = 404;
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    context.Response.StatusCode = 500;
                    Console.Error.WriteLine(ex);
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The query parameters of a request.
        /// </summary>
        public static NameValueCollection Query(HttpListenerContext context)
        {
            return HttpUtility.ParseQueryString(context.Request.Url.Query);
        }

        /// <summary>
        /// Answers a text.
        /// </summary>
        public static void WriteText(HttpListenerContext context, string text, string contentType = "text/html; charset=utf-8")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Answers a file, or the byte range the request asks for.
        /// </summary>
        public static void WriteFile(HttpListenerContext context, string file, string contentType)
        {
            var length = new FileInfo(file).Length;
            long from = 0, to = length - 1;
            var range = context.Request.Headers["Range"];
            context.Response.ContentType = contentType;
            context.Response.AddHeader("Accept-Ranges", "bytes");
            if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes="))
            {
                var parts = range.Substring(6).Split('-');
                from = parts[0] == "" ? length - long.Parse(parts[1]) : long.Parse(parts[0]);
                if (parts[0] != "" && parts[1] != "")
                {
                    to = Math.Min(long.Parse(parts[1]), length - 1);
                }
                if (from >= length)
                {
                    context.Response.StatusCode = 416;
                    context.Response.AddHeader("Content-Range", "bytes */" + length);
                    return;
                }
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", string.Format("bytes {0}-{1}/{2}", from, to, length));
            }
            context.Response.ContentLength64 = to - from + 1;
            if (context.Request.HttpMethod == "HEAD")
            {
                return;
            }
            using (var stream = File.OpenRead(file))
            {
                stream.Position = from;
                var buffer = new byte[65536];
                var left = to - from + 1;
                while (left > 0)
                {
                    var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read <= 0)
                    {
                        break;
                    }
                    context.Response.OutputStream.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }

        /// <summary>
        /// The MP4 file (H.264 video and AAC audio carrying the video's tone) of a catalog video,
        /// made with ffmpeg on first use.
        /// </summary>
        public string MediaFile(CatalogVideo video)
        {
            return MakeMedia(video.Id + ".mp4", string.Format(
                "-f lavfi -i testsrc=size=160x120:rate=10:duration={0} -f lavfi -i sine=frequency={1}:duration={0} " +
                "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -b:a 96k -shortest", video.Duration, video.Tone));
        }

        /// <summary>
        /// A media file made once with ffmpeg from the given input and codec arguments.
        /// </summary>
        public string MakeMedia(string name, string arguments)
        {
            var folder = Path.Combine(Path.GetTempPath(), "solravio-webservices");
            var file = Path.Combine(folder, name);
            lock (_mediaLock)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(folder);
                    var temp = file + ".part" + Path.GetExtension(file);
                    var process = Process.Start(new ProcessStartInfo("ffmpeg", "-y -v error " + arguments + " \"" + temp + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardError = true
                    });
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("ffmpeg failed: " + error);
                    }
                    File.Move(temp, file);
                }
            }
            return file;
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Runs the server as a console program until Enter is pressed.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var server = new WebServer())
            {
                Console.WriteLine("Serving on http://127.0.0.1:{0}/ (set WEBSERVICES_PORT={0}); hosts: {1}", server.Port, string.Join(" ", server.Hosts));
                Console.ReadLine();
            }
        }

        #endregion
    }

    /// <summary>
    /// A request the server received.
    /// </summary>
    public class ReceivedRequest
    {
        public string Host;
        public string Path;
        public string Query;
        public string Method;
        public string Body;
    }
}
