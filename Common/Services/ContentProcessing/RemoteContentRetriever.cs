using System.IO;
using System.Net;

namespace Common.Services.ContentProcessing
{
    /// <summary>
    /// Downloads the content from a web address.
    /// </summary>
    public class RemoteContentRetriever : IContentRetriever
    {
        private readonly string _url;

        public RemoteContentRetriever(string url)
        {
            _url = url;
        }

        /// <summary>
        /// The body of the answer, or null when the request fails.
        /// </summary>
        public string GetContent()
        {
            try
            {
                using (var response = WebRequest.Create(_url).GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
