// Stand-in for the Awesomium browser engine (Awesomium.Core): a page's request for a resource,
// which a handler may answer with its own response or cancel.
using System;

namespace Awesomium.Core
{
    /// <summary>
    /// Handles a resource request; a response replaces the resource, null lets it load.
    /// </summary>
    public delegate ResourceResponse ResourceRequestEventHandler(object sender, ResourceRequestEventArgs e);

    /// <summary>
    /// A request of the page for a resource.
    /// </summary>
    public class ResourceRequest
    {
        /// <summary>
        /// The URL asked for.
        /// </summary>
        public string Url { get; internal set; }

        /// <summary>
        /// The HTTP method.
        /// </summary>
        public string Method { get; internal set; }

        /// <summary>
        /// The referring page.
        /// </summary>
        public string Referrer { get; internal set; }

        /// <summary>
        /// The extra HTTP headers, one a line.
        /// </summary>
        public string ExtraHeaders { get; internal set; }

        /// <summary>
        /// Whether the request was cancelled.
        /// </summary>
        public bool IsCancelled { get; private set; }

        /// <summary>
        /// Cancels the request: the resource is not loaded.
        /// </summary>
        public void Cancel()
        {
            IsCancelled = true;
        }
    }

    /// <summary>
    /// A response given in place of a requested resource.
    /// </summary>
    public class ResourceResponse
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResourceResponse"/> class.
        /// </summary>
        public ResourceResponse(byte[] data, string mimeType)
        {
            Data = data;
            MimeType = mimeType;
        }

        /// <summary>
        /// The content.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// The content's MIME type.
        /// </summary>
        public string MimeType { get; private set; }
    }

    /// <summary>
    /// The arguments of <c>WebControl.ResourceRequest</c>.
    /// </summary>
    public class ResourceRequestEventArgs : EventArgs
    {
        /// <summary>
        /// The request.
        /// </summary>
        public ResourceRequest Request { get; internal set; }
    }

    /// <summary>
    /// The arguments of <c>WebControl.ResourceResponse</c>: a resource received.
    /// </summary>
    public class ResourceResponseEventArgs : EventArgs
    {
        public string Url { get; internal set; }

        public string MimeType { get; internal set; }

        public int StatusCode { get; internal set; }

        public bool WasCached { get; internal set; }

        public long ExpectedContentSize { get; internal set; }
    }
}
