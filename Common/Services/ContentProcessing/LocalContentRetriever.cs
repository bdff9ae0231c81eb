using System.IO;

namespace Common.Services.ContentProcessing
{
    /// <summary>
    /// Reads the content from a resource embedded in this library.
    /// </summary>
    public class LocalContentRetriever : IContentRetriever
    {
        private readonly string _resourceName;

        public LocalContentRetriever(string resourceName)
        {
            _resourceName = resourceName;
        }

        /// <summary>
        /// The text of the resource, or null when there is no such resource.
        /// </summary>
        public string GetContent()
        {
            using (var stream = typeof(LocalContentRetriever).Assembly.GetManifestResourceStream(_resourceName))
            {
                if (stream == null)
                {
                    return null;
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
